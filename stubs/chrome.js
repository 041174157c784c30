// Stand-in for the browser's part of native messaging: starts `mono <exe> <origin>` with the exe's
// folder as current directory, turns each JSON line typed on stdin into a frame (4-byte
// little-endian length, then UTF-8 JSON), prints each reply frame as one line and, last, the
// host's exit code.
// Usage: node chrome.js <path to DeepSeekValmerelRelay.exe> [origin]
const { spawn } = require('child_process');
const path = require('path');
const readline = require('readline');
const { frame, reader } = require('./frames');

const exe = path.resolve(process.argv[2]);
const host = spawn('mono', [exe].concat(process.argv.slice(3, 4)), { cwd: path.dirname(exe), stdio: ['pipe', 'pipe', 'inherit'] });

readline.createInterface({ input: process.stdin }).on('line', (line) => {
  if (!line.trim()) return;
  host.stdin.write(frame(line));
}).on('close', () => host.stdin.end());
host.stdin.on('error', () => {});

host.stdout.on('data', reader((text) => console.log(text)));
host.on('exit', (code) => { console.log(`exit ${code}`); process.exit(0); });
