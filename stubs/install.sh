#!/bin/sh
# Stand-in for the AgentHub installer: lays out the install root ROOT from the build output, with
# the machine's node as node.exe and the stand-in launcher. Mono keeps the backslash of the
# pointer versions\1.0 as part of a file name, so a link of that name points at versions/1.0.
set -e
root=$1
version=$root/versions/1.0
mkdir -p "$version/node" "$version/launcher"
cp "$(dirname "$0")/../bin/Release/net48/AgentHubStarter.exe" "$root/"
cp "$(dirname "$0")/launcher.mjs" "$version/launcher/"
ln -sf "$(command -v node)" "$version/node/node.exe"
ln -sfn versions/1.0 "$root/versions\\1.0"
printf 'versions\\1.0\n' > "$root/current.txt"
