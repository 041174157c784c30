// Stand-in for the Node.js worker that valmerel-host.cfg names. It speaks the host's framing on
// stdin/stdout (4-byte little-endian length, then UTF-8 JSON) and ends when stdin ends. Its real
// work here is the supporter's side of remote diagnostics: help.connect derives the session from
// a device id and pairing code, joins the relay as supporter, and help.request sends one signed
// request and answers with the helper's verified reply. Any other frame is answered with what
// arrived. DEEPSEEK_VALMEREL_CONFIG names a file whose first line is the relay address.
const crypto = require('crypto');
const fs = require('fs');
const WebSocket = require('ws');
const { frame, reader } = require('./frames');

const origin = process.argv[2] || null;
const relay = fs.readFileSync(process.env.DEEPSEEK_VALMEREL_CONFIG, 'utf8').split(/\r?\n/)[0];
const alphabet = '0123456789ABCDEFGHJKMNPQRSTVWXYZ';
let link = null;
const waiting = new Map();

const mac = (key, text) => crypto.createHmac('sha256', key).update(text).digest();
const expand = (prk, info, count) => mac(prk, Buffer.concat([Buffer.from(info, 'ascii'), Buffer.from([1])])).subarray(0, count);

const connected = () => !!link && link.socket.readyState === WebSocket.OPEN;

function fail(code) { return Object.assign(new Error(code), { code }); }

function normalize(code) {
  const chars = [];
  for (const original of String(code)) {
    if (original === ' ' || original === '-') continue;
    const u = original.toUpperCase();
    const c = u === 'O' ? '0' : u === 'I' || u === 'L' ? '1' : u;
    if (original.charCodeAt(0) > 127 || !alphabet.includes(c)) throw fail('PAIRING_CODE_INVALID');
    chars.push(c);
  }
  if (chars.length !== 4) throw fail('PAIRING_CODE_INVALID');
  return chars.join('');
}

function derive(code, deviceId) {
  if (!/^[0-9a-f]{32}$/.test(deviceId || '')) throw fail('DEVICE_ID_INVALID');
  const prk = mac('valmerel-rd-v1-device-binding', Buffer.concat([Buffer.from(deviceId, 'hex'), Buffer.from(normalize(code), 'ascii')]));
  return { sessionId: expand(prk, 'session-id', 16).toString('hex'), key: expand(prk, 'mac-key', 32), wireDeviceId: expand(prk, 'wire-device-id', 16).toString('hex') };
}

function connect(data) {
  const session = derive(data.pairingCode, data.deviceId);
  if (link) link.socket.close();
  const socket = new WebSocket(`${relay}?session=${session.sessionId}&role=supporter`);
  link = Object.assign(session, { socket });
  socket.on('message', (text) => {
    let outer, body;
    try {
      outer = JSON.parse(text.toString());
      const expected = mac(session.key, `valmerel-rd-v1\nres\n${outer.body}`).toString('base64');
      if (outer.kind !== 'res' || typeof outer.body !== 'string' || outer.mac !== expected) throw fail('FRAME_AUTH_FAILED');
      body = JSON.parse(outer.body);
    } catch (error) {
      for (const pending of waiting.values()) pending.reject(fail('FRAME_AUTH_FAILED'));
      return waiting.clear();
    }
    const pending = waiting.get(body.requestId);
    if (pending) { waiting.delete(body.requestId); pending.resolve(body); }
  });
  socket.on('close', () => { if (link && link.socket === socket) link = null; });
  return new Promise((resolve, reject) => {
    socket.once('open', () => resolve({ connected: true, sessionId: session.sessionId }));
    socket.once('error', () => reject(fail('RELAY_UNAVAILABLE')));
  });
}

function request(data) {
  if (!connected()) throw fail('NOT_CONNECTED');
  const requestId = crypto.randomUUID();
  const body = JSON.stringify({ requestId, deviceId: link.wireDeviceId, sessionId: link.sessionId, operation: data.operation || 'diagnostics.getSummary', sentAt: new Date().toISOString(), args: {} });
  link.socket.send(JSON.stringify({ v: 1, kind: 'req', body, mac: mac(link.key, `valmerel-rd-v1\nreq\n${body}`).toString('base64') }));
  return new Promise((resolve, reject) => {
    waiting.set(requestId, { resolve, reject });
    setTimeout(() => { if (waiting.delete(requestId)) reject(fail('HELPER_TIMEOUT')); }, 10000);
  });
}

async function handle(frame) {
  if (frame.control !== 'rd-panel-v2') return { id: frame.id, received: frame, origin };
  const data = frame.data || {};
  try {
    let result;
    if (frame.action === 'help.connect') result = await connect(data);
    else if (frame.action === 'help.request') result = await request(data);
    else if (frame.action === 'help.status') result = { connected: connected() };
    else if (frame.action === 'help.disconnect') { if (link) link.socket.close(); link = null; result = { connected: false }; }
    else throw fail('RD_V2_REQUEST_INVALID');
    return { version: 2, id: frame.id, ok: true, result };
  } catch (error) {
    return { version: 2, id: frame.id, ok: false, error: { code: error.code || 'WORKER_FAILURE' } };
  }
}

let queue = Promise.resolve();
process.stdin.on('data', reader((text) => {
  const incoming = JSON.parse(text);
  queue = queue.then(() => handle(incoming)).then((reply) => process.stdout.write(frame(JSON.stringify(reply))));
}));
process.stdin.on('end', () => queue.then(() => { if (link) link.socket.close(); process.exit(0); }));
