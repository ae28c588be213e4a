// Stand-in for Elsaro's runtime program, run by the launcher through runtime/node.exe. It speaks
// the launcher's protocol on standard output: "status <text>" for a step, "ready <url>" once
// Elsaro's page is served on 127.0.0.1; it stops when its standard input ends. With
// --reset-owner-password it asks on the console for a new owner password instead.
import crypto from 'node:crypto';
import fs from 'node:fs';
import http from 'node:http';
import os from 'node:os';
import path from 'node:path';
import readline from 'node:readline';

const spanish = (process.env.ELSARO_UI_LANGUAGE || '').toLowerCase().startsWith('es');
const dataDir = path.join(process.env.LOCALAPPDATA || process.env.XDG_DATA_HOME ||
  path.join(os.homedir(), '.local', 'share'), 'Elsaro');

if (process.argv.includes('--reset-owner-password')) {
  const rl = readline.createInterface({ input: process.stdin, output: process.stdout });
  rl.question(spanish ? 'Nueva contraseña del propietario: ' : 'New owner password: ', (answer) => {
    rl.close();
    if (!answer) {
      console.log(spanish ? 'La contraseña no puede estar vacía.' : 'The password cannot be empty.');
      process.exit(1);
    }
    const salt = crypto.randomBytes(16);
    const hash = crypto.scryptSync(answer, salt, 32);
    fs.mkdirSync(dataDir, { recursive: true });
    fs.writeFileSync(path.join(dataDir, 'owner-password.json'),
      JSON.stringify({ salt: salt.toString('hex'), hash: hash.toString('hex') }));
    console.log(spanish ? 'Se restableció la contraseña del propietario.' : 'The owner password was reset.');
  });
} else {
  console.log('status Opening your data...');
  let locked = false;
  const server = http.createServer((req, res) => {
    if (req.method === 'POST' && req.url === '/api/desktop/lock') {
      locked = true;
      res.end();
      return;
    }
    res.setHeader('Content-Type', 'text/html; charset=utf-8');
    res.end('<!doctype html><title>Elsaro</title><h1>Elsaro</h1><p>' +
      (locked ? 'Sessions are locked to the app window.' : 'Elsaro is running.') + '</p>');
  });
  server.listen(0, '127.0.0.1', () => console.log(`ready http://127.0.0.1:${server.address().port}/`));
  process.stdin.on('end', () => {
    server.closeAllConnections();
    server.close(() => {
      console.log('stopped');
      process.exit(0);
    });
  });
  process.stdin.resume();
}
