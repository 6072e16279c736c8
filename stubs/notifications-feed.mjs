// Stand-in for the forecasts server's notification feed: node notifications-feed.mjs <port> <events file>.
// The events file is a JSON array of {seq, category, kind, title, body, url}, read anew for each request.
// Without "after" it answers at once with the highest seq as cursor and no events; with after=N it holds the
// request (up to 25 s) until events with seq > N exist, then answers them.
import fs from 'node:fs';
import http from 'node:http';

const [port, eventsFile] = process.argv.slice(2);

function events() {
  try { return JSON.parse(fs.readFileSync(eventsFile, 'utf8')); } catch { return []; }
}

function answer(res, list, after) {
  const cursor = list.reduce((top, event) => Math.max(top, Number(event.seq) || 0), 0);
  res.writeHead(200, { 'Content-Type': 'application/json; charset=utf-8' });
  res.end(JSON.stringify({ cursor, events: after === null ? [] : list.filter(event => event.seq > after) }));
}

http.createServer((req, res) => {
  const value = new URL(req.url, 'http://127.0.0.1').searchParams.get('after');
  const after = value === null ? null : Number(value);
  if (after === null) return answer(res, events(), null);
  const deadline = Date.now() + 25000;
  const poll = () => {
    const list = events();
    if (list.some(event => event.seq > after) || Date.now() >= deadline) return answer(res, list, after);
    setTimeout(poll, 300);
  };
  poll();
}).listen(Number(port), '127.0.0.1', () => console.log('listening on 127.0.0.1:' + port));
