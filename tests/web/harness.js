// Test helpers: a stand-in of SoundManager's local API (ws on 127.0.0.1) and the pages in
// headless Chromium, served as https://app.soundmanager/ like the WebView2 mapping does.
'use strict';
const fs = require('fs');
const path = require('path');
const { WebSocketServer } = require('ws');
const { chromium } = require('playwright-core');

const wwwroot = path.join(__dirname, '..', '..', 'src', 'wwwroot');

/** Sends the given messages to every client that says hello, and keeps what the pages send. */
function startApi(greeting) {
  const server = new WebSocketServer({ host: '127.0.0.1', port: 0, path: '/ws' });
  const api = { server, got: [], clients: new Set(), greeting };
  server.on('connection', (ws, req) => {
    api.clients.add(ws);
    api.token = new URL(req.url, 'http://x').searchParams.get('token');
    ws.on('message', (data) => api.got.push(JSON.parse(String(data))));
    ws.on('close', () => api.clients.delete(ws));
    for (const m of api.greeting) ws.send(JSON.stringify(m));
  });
  api.push = (m) => api.clients.forEach((ws) => ws.send(JSON.stringify(m)));
  api.port = () => server.address().port;
  /** The first command of that name (and with those fields) the pages sent, waiting up to 3 s. */
  api.sent = async (cmd, fields = {}) => {
    for (let i = 0; i < 150; i++) {
      const hit = api.got.find((m) => m.cmd === cmd && Object.entries(fields).every(([k, v]) => JSON.stringify(m[k]) === JSON.stringify(v)));
      if (hit) return hit;
      await new Promise((r) => setTimeout(r, 20));
    }
    throw new Error(`not sent: ${cmd} ${JSON.stringify(fields)}; got ${JSON.stringify(api.got.map((m) => m.cmd))}`);
  };
  api.close = () => { api.clients.forEach((ws) => ws.terminate()); server.close(); };
  return api;
}

let browser;
async function launch() {
  browser ??= await chromium.launch({
    executablePath: process.env.CHROMIUM || '/usr/bin/chromium',
    args: ['--no-sandbox', '--disable-gpu', '--disable-quic', '--no-first-run', '--disable-background-networking',
      '--disable-component-update', '--disable-sync',
      // The page's https://app.soundmanager is not local, the API is: WebView2 lets that pass, recent Chromium asks first.
      '--disable-features=LocalNetworkAccessChecks'],
  });
  return browser;
}

/**
 * Opens a page with SM_API pointing at the stand-in and a stand-in of chrome.webview: what the page
 * posts lands in window.posted, and host(m) delivers a message from the window.
 */
async function open(file, api, query = '') {
  const context = await (await launch()).newContext({ viewport: { width: 1360, height: 900 } });
  const page = await context.newPage();
  page.errors = [];
  page.on('pageerror', (e) => page.errors.push(String(e)));
  await page.route('https://app.soundmanager/**', (route) => {
    const name = new URL(route.request().url()).pathname.slice(1);
    const type = { html: 'text/html', js: 'text/javascript', css: 'text/css' }[name.split('.').pop()];
    route.fulfill({ status: 200, contentType: type, body: fs.readFileSync(path.join(wwwroot, name)) });
  });
  await page.addInitScript(({ port }) => {
    window.SM_API = { port, token: 'tok' };
    window.posted = [];
    const listeners = [];
    window.chrome = { webview: { postMessage: (m) => window.posted.push(m), addEventListener: (t, fn) => listeners.push(fn) } };
    window.host = (m) => listeners.forEach((fn) => fn({ data: m }));
  }, { port: api.port() });
  await page.goto(`https://app.soundmanager/${file}${query}`);
  page.close = ((close) => async () => { await close(); await context.close(); })(page.close.bind(page));
  return page;
}

const close = async () => { if (browser) await browser.close(); browser = null; };

// --- states the tests start from ---

const gate = (state = 'ok', extra = {}) => ({ kind: 'gate', state, message: '', code: '', installId: 'ab12cd34', lang: 'en', ver: '0.1.0', update: null, ...extra });

function state() {
  const rule = { name: 'Game', routes: [{ deviceId: 'dHead', deviceName: 'Headset', gain: 1, delayMs: 0 }], volume: 0.8, eq: Array(10).fill(0),
    eqOn: false, preamp: 0, balance: 0, mono: false, night: false, level: false, duck: false, voice: false };
  return {
    type: 'state',
    devices: [
      { id: 'dHead', name: 'Headset', kind: 'headphones', active: true, isDefault: true, volume: 0.5, mute: false },
      { id: 'dSpk', name: 'Speakers', kind: 'speaker', active: true, isDefault: false, volume: 0.7, mute: false },
      { id: 'dOld', name: 'Old DAC', kind: 'speaker', active: false, isDefault: false, volume: 0, mute: false },
    ],
    apps: [
      { key: 'game.exe', name: 'Game', running: true, routable: true, mode: 'managed', hasIcon: true, volume: 0.8, mute: false, rule },
      { key: 'chat.exe', name: 'Chat', running: true, routable: true, mode: 'global', hasIcon: false, volume: 1, mute: false },
      { key: '@system', name: 'Systemklänge', running: true, routable: false, mode: 'global', hasIcon: false, volume: 1, mute: false },
    ],
    profiles: [
      { id: 'p1', name: 'Gaming', hotkey: 'Ctrl+Alt+1', rules: 1, global: 'Headset', desc: ['Alles → Headset'] },
      { id: 'p2', name: 'Work', hotkey: null, rules: 0, global: null, desc: ['Noch keine Regeln'] },
    ],
    active: 'p1', defaultId: 'dHead',
    settings: { autostart: true, pillOn: true, pillSeconds: 2, switchSound: true, ownVolumeOsd: true, fallback: ['dSpk'], overlayHotkey: 'Ctrl+Alt+S',
      stuck: [], duckLevel: 0.3, language: 'auto', mic: {}, startMinimized: true, tourDone: true },
    automations: [{ id: 'a1', on: true, kind: 'device', match: 'dHead', matchName: 'Headset', profileId: 'p2' }],
    sink: { id: 'dSink', name: 'Virtual', available: true, owning: true, fixedId: null, paused: false },
    outputs: [{ id: 'dHead', name: 'Headset', isDefault: true }, { id: 'dSpk', name: 'Speakers', isDefault: false }, { id: 'dSink', name: 'Virtual', isDefault: false }],
    bands: [31, 62, 125, 250, 500, 1000, 2000, 4000, 8000, 16000],
  };
}

function micState() {
  return {
    type: 'micState',
    microphones: [{ id: 'm1', name: 'USB Mic', isDefault: true, isComms: true, virt: false }],
    playback: [{ id: 'dHead', name: 'Headset', virt: false }, { id: 'cable', name: 'CABLE Input', virt: true }],
    current: { id: 'm1', name: 'USB Mic', level: 0.6, muted: false, format: '48 kHz · 32 Bit · Mono' },
    settings: { mode: 'open', talkKey: 0, preset: 'off', gainDb: 0, hpf: false, hpfHz: 90, denoise: false, denoiseDb: 15, gate: false, gateOpenDb: -40,
      gateHoldMs: 150, gateReleaseMs: 200, eq: false, eqGains: Array(10).fill(0), comp: true, compThresholdDb: -18, compRatio: 4, compAttackMs: 6,
      compReleaseMs: 60, compMakeupDb: 3, deEss: false, deEssDb: 6, agc: false, agcTargetDb: -20, limiter: true, limiterDb: -3, monitor: false, monitorVolume: 0.8 },
    running: true, test: 'idle',
  };
}

/** Moves a range input to a value as a hand would: input events. */
async function slide(locator, value) {
  await locator.evaluate((el, v) => { el.value = v; el.dispatchEvent(new Event('input', { bubbles: true })); }, String(value));
}

module.exports = { startApi, open, close, gate, state, micState, slide };
