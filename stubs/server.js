// Stand-in for the Velsavo server, which is not part of this project: enough of it to run the program here.
// Usage: PORT=8090 node stubs/server.js '<company settings JSON>' <latest version> <setup file>
// Each line typed on standard input is sent to every connected program.
const fs = require('fs');
const http = require('http');
const readline = require('readline');
const { WebSocketServer } = require('ws');

let [empresa, version, setup] = process.argv.slice(2);
const port = process.env.PORT || 8090;

const server = http.createServer((req, res) => {
    const url = new URL(req.url, 'http://127.0.0.1');
    if (url.pathname === '/empresa') {
        console.log('empresa pedida, token ' + url.searchParams.get('token'));
        res.end(empresa);
    } else if (url.pathname === '/update/version') {
        res.end(version);
    } else if (url.pathname === '/update/setup') {
        console.log('setup baixado');
        fs.createReadStream(setup).pipe(res);
    } else {
        res.statusCode = 404;
        res.end();
    }
});

const sockets = new WebSocketServer({ server, path: '/program' });
sockets.on('connection', (socket, req) => {
    console.log('conectado, token ' + new URL(req.url, 'http://127.0.0.1').searchParams.get('token'));
    socket.on('close', () => console.log('desconectado'));
});

readline.createInterface({ input: process.stdin }).on('line', (line) => {
    try {
        const message = JSON.parse(line);
        if (message.command === 'empresaconfig') {
            empresa = message.content;
        }
    } catch (e) {
        // Not JSON: sent as it is.
    }
    sockets.clients.forEach((socket) => socket.send(line));
});

server.listen(port, '127.0.0.1', () => console.log('ouvindo em 127.0.0.1:' + port));
