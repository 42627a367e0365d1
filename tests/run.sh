#!/usr/bin/env bash
# Drives the built starter as a user does, on a stand-in install laid out fresh in a temporary
# folder, with xdotool answering its boxes. Needs a display (xvfb-run). Ends on "N passed, N failed".
cd "$(dirname "$0")/.." || exit 1
root=$(mktemp -d)
stubs/install.sh "$root" || exit 1
cd "$root" || exit 1
trap 'node versions/1.0/launcher/launcher.mjs stop; kill $blocker 2> /dev/null; cd /; rm -rf "$root"' EXIT
passed=0 failed=0 blocker=

starter() { timeout 30 mono AgentHubStarter.exe "$@"; }
answers() { curl -sf "http://localhost:$1" > /dev/null; }
port() { node versions/1.0/launcher/launcher.mjs port; }
# answer TITLE COMMAND...: waits for the window TITLE, focuses it and sends each xdotool command.
answer() {
  local w
  w=$(timeout 20 xdotool search --sync --onlyvisible --name "^$1\$" | head -1)
  [ -n "$w" ] && xdotool windowfocus --sync "$w" || return 1
  shift
  for c in "$@"; do xdotool $c || return 1; done
}
# shown CODE: the starter last started in the background shows a box; OK closes it, and the
# starter exits with CODE.
shown() {
  answer AgentHub "key Return" || return 1
  wait $!
  [ $? = "$1" ]
}
boxed() { starter "${@:2}" & shown "$1"; }
# port_dialog CODE COMMAND...: the port action's dialog is answered with the commands, then a box
# follows as for shown; with CODE "none" no box follows and the starter exits 0.
port_dialog() {
  starter port & answer "Change AgentHub's port" "${@:2}" || return 1
  if [ "$1" = none ]; then wait $!; else shown "$1"; fi
}
check() {
  if "$2"; then passed=$((passed + 1)); echo "ok: $1"; else failed=$((failed + 1)); echo "FAILED: $1"; fi
}

open_test() { starter && answers 8787/ && grep -qx 'http://localhost:8787/' opened.txt; }
guide_test() { starter guide && grep -qx 'http://localhost:8787/guide' opened.txt; }
stop_test() { starter stop && ! answers 8787/; }
stop_none_test() { boxed 1 stop; }
start_test() { starter start && answers 8787/; }
port_change_test() {
  port_dialog 0 "key ctrl+a" "type 8790" "key Return" && [ "$(port)" = 8790 ] && answers 8790/ && ! answers 8787/
}
port_automatic_test() {
  node -e "require('net').createServer().listen(8787, '127.0.0.1')" & blocker=$!
  sleep 1
  port_dialog 0 "key ctrl+a BackSpace" "key Return" && [ "$(port)" = 8788 ] && answers 8788/
}
port_refused_test() {
  port_dialog 0 "key ctrl+a" "type 8a!7" "key Return" && [ "$(port)" = 8788 ] \
    && port_dialog 1 "key ctrl+a" "type 80" "key Return" && [ "$(port)" = 8788 ] \
    && port_dialog none "key ctrl+a" "type 9000" "key Escape" && [ "$(port)" = 8788 ]
}
unknown_test() { boxed 2 frobnicate; }
incomplete_test() {
  printf 'versions\\..\\versions\\1.0\n' > current.txt && boxed 1 start \
    && printf 'versions\\1.0\n' > current.txt && mv versions/1.0/launcher/launcher.mjs . && boxed 1 start
  local result=$?
  mv launcher.mjs versions/1.0/launcher/
  return $result
}

check "open with no argument starts the hub and opens its address" open_test
check "guide opens the guide's address" guide_test
check "stop ends the hub" stop_test
check "stop with no hub shows the launcher's sentence and exits with its code" stop_none_test
check "start starts the hub" start_test
check "port: a typed port is saved and the hub restarts there" port_change_test
check "port: an empty field picks 8787 or the next free port" port_automatic_test
check "port: refused values and cancel leave the port as it was" port_refused_test
check "an unknown action shows a box and exits 2" unknown_test
check "an incomplete install shows a box and exits 1" incomplete_test
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
