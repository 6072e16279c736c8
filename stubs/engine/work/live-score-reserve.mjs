// Stand-in for the bundled engine. Its data is one file the user provides, $LIVE_SCORE_DATA_DIR/source.json:
// {"feed": {...}, "history": {"forecasts": [...], "matches": [...], "days": {"yyyy-MM-dd": {...}}},
//  "scores": {id: {...}}, "matches": {id: {...}}}, standing for what the real engine gathers from its sources.
// Listens on 127.0.0.1:$LIVE_SCORE_PORT (0 = any), prints "DESKTOP_READY <port>", exits when stdin closes; every
// request needs "Authorization: Bearer $LIVE_SCORE_DESKTOP_TOKEN".
import fs from 'node:fs';
import http from 'node:http';
import path from 'node:path';

const token = process.env.LIVE_SCORE_DESKTOP_TOKEN || '';
const dataDir = process.env.LIVE_SCORE_DATA_DIR || '.';
const sourceFile = path.join(dataDir, 'source.json');
const streamsFile = path.join(dataDir, 'streams.json');
const pageSize = 20;

function readJson(file, fallback) {
  try { return JSON.parse(fs.readFileSync(file, 'utf8')); } catch { return fallback; }
}

// null without source.json; else its data and its modification time, which stands for the time of the last update.
function source() {
  let stat;
  try { stat = fs.statSync(sourceFile); } catch { return null; }
  return { data: readJson(sourceFile, {}) || {}, updated: Math.floor(stat.mtimeMs) };
}

function feed() {
  const streams = readJson(streamsFile, {});
  const src = source();
  if (!src) return { events: [], updated: Date.now(), unavailable: ['tennis', 'tests'], streams };
  const value = { ...(src.data.feed || {}), updated: src.updated, streams };
  value.tests = { ...(value.tests || {}), updated: src.updated };
  return value;
}

function history(query) {
  const stored = (source() || { data: {} }).data.history || {};
  const kind = query.get('kind');
  if (kind === 'forecast-day') {
    const day = query.get('day') || '';
    const value = (stored.days || {})[day];
    return value ? { day, ...value } : null;
  }
  if (kind !== 'matches' && kind !== 'forecasts') return null;
  const strategy = query.get('strategy') || '';
  const rows = (stored[kind] || []).filter(row => kind === 'matches' || !strategy || row.name === strategy);
  const page = Math.max(1, parseInt(query.get('page'), 10) || 1);
  return { total: rows.length, rows: rows.slice((page - 1) * pageSize, page * pageSize) };
}

const escape = text => String(text ?? '').replace(/[&<>"']/g, c => `&#${c.charCodeAt(0)};`);

function page(url) {
  const events = feed().events || [];
  const q = url.searchParams;
  if (url.pathname === '/') {
    const rows = events.filter(e => e.type === 'tennis').map(e => `<li>${escape(e.title)} · ${escape(e.league)} · ${escape(e.detail)}</li>`);
    return `<h1>TT Live · ${escape(q.get('game') || 'table-tennis')}</h1><ul>${rows.join('') || '<li>Матчей нет</li>'}</ul>`;
  }
  const id = q.get('match') || '';
  const match = events.find(e => String(e.id).replace(/^tennis-/, '') === id) || {};
  const stream = (readJson(streamsFile, {})[id] || {}).url;
  const lines = [
    ['Лига', q.get('league') || match.league], ['Стратегия', q.get('strategy')], ['Прогноз', q.get('label')],
    ['Коэффициент', q.get('odds')], ['Итог', q.get('outcome')], ['Счёт', match.detail]
  ].filter(([, value]) => value).map(([name, value]) => `<p>${name}: ${escape(value)}</p>`);
  return `<h1>${escape(q.get('title') || match.title || 'Матч № ' + id)}</h1>${lines.join('')}` +
    `<p>${stream ? 'Трансляция: ' + escape(stream) : 'Трансляция не сохранена'}</p>`;
}

function send(res, status, body, type = 'application/json') {
  res.writeHead(status, { 'Content-Type': type + '; charset=utf-8' });
  res.end(type === 'application/json' ? JSON.stringify(body) : body);
}

function saveStream(body) {
  let value;
  try { value = JSON.parse(body); } catch { return false; }
  let link;
  try { link = new URL(String(value.url)); } catch { return false; }
  if (!/^\d{5,15}$/.test(String(value.id)) || link.protocol !== 'https:') return false;
  const streams = readJson(streamsFile, {});
  streams[value.id] = { url: link.href, saved: Date.now() };
  fs.mkdirSync(dataDir, { recursive: true });
  fs.writeFileSync(streamsFile, JSON.stringify(streams));
  return true;
}

const server = http.createServer((req, res) => {
  if (!token || req.headers.authorization !== 'Bearer ' + token) return send(res, 401, { error: 'unauthorized' });
  const url = new URL(req.url, 'http://127.0.0.1');
  const parts = url.pathname.split('/');
  if (req.method === 'POST' && url.pathname === '/api/desktop/stream') {
    let body = '';
    req.on('data', chunk => { body += chunk; });
    req.on('end', () => saveStream(body) ? send(res, 200, { ok: true }) : send(res, 400, { error: 'bad stream' }));
    return;
  }
  if (req.method !== 'GET') return send(res, 405, { error: 'method' });
  if (url.pathname === '/api/events') return send(res, 200, feed());
  if (url.pathname === '/api/history') {
    const value = history(url.searchParams);
    return value ? send(res, 200, value) : send(res, 404, { error: 'not found' });
  }
  if (parts.length === 4 && parts[1] === 'api' && (parts[2] === 'score' || parts[2] === 'match')) {
    const value = (((source() || { data: {} }).data)[parts[2] === 'score' ? 'scores' : 'matches'] || {})[parts[3]];
    return value ? send(res, 200, value) : send(res, 404, { error: 'not found' });
  }
  if (url.pathname === '/' || url.pathname === '/broadcasts') return send(res, 200, `<!doctype html><meta charset="utf-8">${page(url)}`, 'text/html');
  send(res, 404, { error: 'not found' });
});

server.listen(Number(process.env.LIVE_SCORE_PORT || 0), '127.0.0.1', () => {
  console.log('DESKTOP_READY ' + server.address().port);
});
process.stdin.on('end', () => process.exit(0));
process.stdin.on('close', () => process.exit(0));
process.stdin.resume();
