// Stand-in for the install's launcher, which can't be had here. Called by the starter as
// node launcher.mjs ACTION [VALUE] --message-file FILE, in the install root. It keeps the port and
// the hub's process id in hub.json there. Its hub is a plain stand-in: a small HTTP server on
// 127.0.0.1. Its browser is a plain stand-in too: each address opened is appended to opened.txt.
import { spawn } from 'node:child_process';
import fs from 'node:fs';
import net from 'node:net';

const args = process.argv.slice(2);
const at = args.indexOf('--message-file');
const messageFile = at >= 0 ? args.splice(at, 2)[1] : null;
const [action, value] = args;
const state = fs.existsSync('hub.json') ? JSON.parse(fs.readFileSync('hub.json', 'utf8')) : { port: 8787 };
const save = () => fs.writeFileSync('hub.json', JSON.stringify(state));
const wait = (ms) => new Promise((done) => setTimeout(done, ms));
const free = (port) => new Promise((done) => {
  const probe = net.createServer().once('error', () => done(false));
  probe.listen(port, '127.0.0.1', () => probe.close(() => done(true)));
});

function tell(sentence, code) {
  if (messageFile) fs.writeFileSync(messageFile, sentence);
  process.exit(code);
}

function running() {
  try {
    return state.pid > 0 && process.kill(state.pid, 0);
  } catch {
    return false;
  }
}

async function start() {
  if (running()) return;
  if (!(await free(state.port))) {
    tell(`Another program holds port ${state.port}. Choose another port for AgentHub.`, 1);
  }
  const hub = spawn(process.execPath, ['-e', `require('http').createServer((q, s) => s.end(
    '<!doctype html><title>AgentHub</title><p>AgentHub stand-in hub: ' + q.url)).listen(${state.port}, '127.0.0.1')`],
  { detached: true, stdio: 'ignore' });
  hub.unref();
  state.pid = hub.pid;
  save();
  for (let i = 0; i < 100 && (await free(state.port)); i++) await wait(100);
}

async function stop() {
  if (!running()) tell('AgentHub is not running.', 1);
  process.kill(state.pid);
  delete state.pid;
  save();
  for (let i = 0; i < 100 && !(await free(state.port)); i++) await wait(100);
}

async function browse(path) {
  await start();
  fs.appendFileSync('opened.txt', `http://localhost:${state.port}/${path}\n`);
}

if (action === 'open') await browse('');
else if (action === 'guide') await browse('guide');
else if (action === 'start') await start();
else if (action === 'stop') await stop();
else if (action === 'port' && value === undefined) console.log(state.port);
else if (action === 'port') {
  const automatic = value.toLowerCase() === 'automatic';
  let port = automatic ? 8787 : Number(value);
  if (!automatic && !(/^\d+$/.test(value) && port >= 1025 && port <= 65535)) {
    tell(`"${value}" is not a port from 1025 to 65535 or automatic.`, 1);
  }
  const was = running();
  if (was) await stop();
  while (automatic && !(await free(port))) port++;
  state.port = port;
  save();
  if (was) await start();
  tell(`AgentHub's address is now http://localhost:${port}/.`, 0);
} else tell(`The launcher has no action "${action}".`, 2);
