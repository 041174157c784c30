// Stand-in for the remote-diagnostics relay server: a WebSocket server on 127.0.0.1 that pairs the
// connections carrying the same session and passes each text message on to the others.
// Usage: node relay.js [port]  (default: the port of the shipped src/Valmerel-RD.cfg)
const { WebSocketServer } = require('ws');

const port = Number(process.argv[2] || 47200);
const sessions = new Map();
const server = new WebSocketServer({ host: '127.0.0.1', port });

server.on('connection', (socket, request) => {
  const url = new URL(request.url, 'ws://127.0.0.1');
  const session = url.searchParams.get('session');
  if (url.pathname !== '/rd/v1/connect' || !session) return socket.close(1008, 'bad request');
  if (!sessions.has(session)) sessions.set(session, new Set());
  const peers = sessions.get(session);
  peers.add(socket);
  socket.on('message', (data, isBinary) => {
    if (isBinary) return;
    for (const peer of peers) if (peer !== socket && peer.readyState === peer.OPEN) peer.send(data.toString());
  });
  socket.on('close', () => {
    peers.delete(socket);
    if (peers.size === 0) sessions.delete(session);
  });
});
server.on('listening', () => console.log(`relay listening on ws://127.0.0.1:${port}/rd/v1/connect`));
