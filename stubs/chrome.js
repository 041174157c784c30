// Stand-in for the browser's part of native messaging: starts `mono <exe> <origin>` with the exe's
// folder as current directory, turns each JSON line typed on stdin into a frame (4-byte
// little-endian length, then UTF-8 JSON), prints each reply frame as one line and, last, the
// host's exit code.
// Usage: node chrome.js <path to DeepSeekValmerelRelay.exe> [origin]
const { spawn } = require('child_process');
const path = require('path');
const readline = require('readline');

const exe = path.resolve(process.argv[2]);
const host = spawn('mono', [exe].concat(process.argv.slice(3, 4)), { cwd: path.dirname(exe), stdio: ['pipe', 'pipe', 'inherit'] });

readline.createInterface({ input: process.stdin }).on('line', (line) => {
  if (!line.trim()) return;
  const bytes = Buffer.from(line, 'utf8');
  const prefix = Buffer.alloc(4);
  prefix.writeUInt32LE(bytes.length);
  host.stdin.write(Buffer.concat([prefix, bytes]));
}).on('close', () => host.stdin.end());
host.stdin.on('error', () => {});

let buffered = Buffer.alloc(0);
host.stdout.on('data', (chunk) => {
  buffered = Buffer.concat([buffered, chunk]);
  while (buffered.length >= 4 && buffered.length >= 4 + buffered.readUInt32LE(0)) {
    console.log(buffered.subarray(4, 4 + buffered.readUInt32LE(0)).toString('utf8'));
    buffered = buffered.subarray(4 + buffered.readUInt32LE(0));
  }
});
host.on('exit', (code) => { console.log(`exit ${code}`); process.exit(0); });
