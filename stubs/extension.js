// Stand-in for the browser extension, the host that starts this native-messaging program.
// node stubs/extension.js TEST          sends {"data":"TEST"}
// node stubs/extension.js request.json  packs that file's JsonSign JSON and sends {"data":{"data":"<packed>"}}
// Packing, as ProgramBus.GetContentSign undoes it: JSON, UTF-8 Base64, gzip behind a 4-byte
// little-endian length, Base64. It prints the reply's data, unpacked to JSON or as it is ("OK").
const { spawn } = require('child_process');
const fs = require('fs');
const path = require('path');
const zlib = require('zlib');

function pack(json) {
  const text = Buffer.from(Buffer.from(json, 'utf8').toString('base64'), 'utf8');
  const length = Buffer.alloc(4);
  length.writeInt32LE(text.length);
  return Buffer.concat([length, zlib.gzipSync(text)]).toString('base64');
}

function unpack(packed) {
  const zipped = Buffer.from(packed, 'base64');
  const text = zlib.gunzipSync(zipped.subarray(4)).toString('utf8');
  return Buffer.from(text, 'base64').toString('utf8');
}

const arg = process.argv[2];
if (!arg) {
  console.error('usage: node stubs/extension.js TEST|request.json');
  process.exit(2);
}
const message = arg === 'TEST' ? { data: 'TEST' } : { data: { data: pack(fs.readFileSync(arg, 'utf8')) } };
const body = Buffer.from(JSON.stringify(message), 'utf8');
const frame = Buffer.alloc(4);
frame.writeUInt32LE(body.length);

const exe = path.join(__dirname, '..', 'src', 'bin', 'Debug', 'net48', 'EcuswebAppSign.exe');
const host = spawn('mono', [exe], { env: process.env, stdio: ['pipe', 'pipe', 'inherit'] });
const chunks = [];
host.stdout.on('data', (chunk) => chunks.push(chunk));
host.on('close', (code) => {
  const reply = Buffer.concat(chunks);
  if (reply.length < 4) {
    console.error(`no reply (exit code ${code})`);
    process.exit(1);
  }
  const data = JSON.parse(reply.subarray(4, 4 + reply.readUInt32LE(0)).toString('utf8')).data;
  let shown;
  try {
    shown = JSON.stringify(JSON.parse(unpack(data)), null, 2);
  } catch (e) {
    shown = data;
  }
  console.log(shown);
});
// The program may end before it has read a request whole, as on a bad length prefix.
host.stdin.on('error', () => {});
host.stdin.end(Buffer.concat([frame, body]));
