// Stand-in for the ScreenLink Desk service and for the partner's computer, whose screen is a picture
// drawn here. node server.js [port] [partner ID] [partner name] [off: start view-only]
// "control on" / "control off" on standard input grants or takes back control.
const crypto = require('crypto');
const readline = require('readline');
const { WebSocketServer } = require('ws');
const jpeg = require('jpeg-js');

const port = Number(process.argv[2]) || 8080, id = process.argv[3] || '123456789';
const name = process.argv[4] || 'Reception PC';
let control = process.argv[5] !== 'off', session = null, seq = 0;
const W = 1024, H = 640, T = 128, screen = Buffer.alloc(W * H * 4);   // T: tile size
let cursor = [W / 2, H / 2];

// Coloured blocks, one per tile.
for (let i = 0; i < W * H; i++) {
  const b = (i % W >> 7) + (i / W >> 7) * 8 + 1;
  screen.writeUInt32BE(((b * 53 & 255) << 24 | (b * 97 & 255) << 16 | (b * 151 & 255) << 8 | 255) >>> 0, i * 4);
}

// [u16 x][u16 y][u16 w][u16 h][u32 len][JPEG]
function tile(tx, ty) {
  const px = Buffer.alloc(T * T * 4), head = Buffer.alloc(12);
  for (let y = 0; y < T; y++) screen.copy(px, y * T * 4, ((ty + y) * W + tx) * 4, ((ty + y) * W + tx + T) * 4);
  const jpg = jpeg.encode({ data: px, width: T, height: T }, 80).data;
  [tx, ty, T, T].forEach((v, i) => head.writeUInt16LE(v, i * 2));
  head.writeUInt32LE(jpg.length, 8);
  return Buffer.concat([head, jpg]);
}

// "RMFR" [byte type=1][u32 seq][u16 w][u16 h][i16 cx][i16 cy][u16 count] tiles
function frame(tiles) {
  const head = Buffer.alloc(19);
  head.write('RMFR');
  head[4] = 1;
  head.writeInt32LE(++seq, 5);
  [W, H, ...cursor, tiles.length].forEach((v, i) => head.writeUInt16LE(v, 9 + i * 2));
  session.ws.send(Buffer.concat([head, ...tiles]));
  console.log(`frame seq=${seq} tiles=${tiles.length}`);
}

function keyframe() {
  const tiles = [];
  for (let ty = 0; ty < H; ty += T) for (let tx = 0; tx < W; tx += T) tiles.push(tile(tx, ty));
  frame(tiles);
}

// A white 9x9 mark at a click, sent as the tiles it touches.
function mark(cx, cy) {
  const touched = new Set();
  for (let y = Math.max(0, cy - 4); y <= Math.min(H - 1, cy + 4); y++)
    for (let x = Math.max(0, cx - 4); x <= Math.min(W - 1, cx + 4); x++) {
      screen.writeUInt32BE(0xffffffff, (y * W + x) * 4);
      touched.add(`${x - x % T},${y - y % T}`);
    }
  frame([...touched].map(t => tile(...t.split(',').map(Number))));
}

new WebSocketServer({ host: '127.0.0.1', port, path: '/relay' }).on('connection', ws => {
  ws.on('message', data => {
    const m = JSON.parse(data);
    if (m.t === 'req') {
      console.log(`req to=${m.to}`);
      if (m.to !== id) return ws.send(JSON.stringify({ t: 'error', msg: `No partner with ID ${m.to} is online.` }));
      session = { ws, sid: crypto.randomUUID() };
      ws.send(JSON.stringify({ t: 'accept', sid: session.sid, name, control }));
      return keyframe();
    }
    if (!session || session.ws !== ws || m.sid !== session.sid) return;
    if (m.t === 'refresh') { console.log('refresh'); keyframe(); }
    if (m.t === 'ack') console.log(`ack seq=${m.seq}`);
    if (m.t !== 'input') return;
    console.log('input ' + Object.entries(m.ev).map(([k, v]) => `${k}=${v}`).join(' '));
    // The partner's side obeys input only while it allows control.
    const at = [Math.round(m.ev.x * (W - 1)), Math.round(m.ev.y * (H - 1))];
    if (control && m.ev.k === 'down') mark(...at);
    if (control && m.ev.k === 'move') { cursor = at; frame([]); }
  });
  ws.on('close', () => {
    if (!session || session.ws !== ws) return;
    console.log('session ended by the controller');
    session = null;
  });
});
console.log(`listening on ws://127.0.0.1:${port}/relay for ${id} (${name})`);

readline.createInterface({ input: process.stdin }).on('line', line => {
  const on = { 'control on': true, 'control off': false }[line.trim()];
  if (on === undefined) return;
  control = on;
  console.log(line.trim());
  if (session) session.ws.send(JSON.stringify({ t: 'control', sid: session.sid, on }));
});
