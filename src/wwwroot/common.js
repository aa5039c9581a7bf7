// Shared by the main window and both pop-ups: the connection to SoundManager, the texts in both
// languages, and the pieces every page draws. Plain script, no build step.
'use strict';

const SM = { gate: null, state: null, mic: null, levels: null, micLevels: null, open: false };
const listeners = [];
let socket = null;
// Follows the gate's lang once it arrives; until then the browser's language.
let lang = String(navigator.language || '').startsWith('de') ? 'de' : 'en';
/** Like Lang.T: every language other than "en" gets the German text. */
const T = (de, en) => (lang === 'en' ? en : de);

const on = (fn) => listeners.push(fn);
const emit = (m) => listeners.forEach((fn) => { try { fn(m); } catch (e) { console.error(e); } });

function send(cmd, args) {
  if (socket && socket.readyState === WebSocket.OPEN) socket.send(JSON.stringify({ cmd, ...args }));
}

/** Connects with hello; connects again when SoundManager drops the socket. */
function connect(kind, levels) {
  const api = window.SM_API;
  if (!api) { emit({ type: 'closed' }); return; }
  const ws = new WebSocket(`ws://127.0.0.1:${api.port}/ws?token=${encodeURIComponent(api.token)}`);
  socket = ws;
  ws.onopen = () => {
    ws.send(JSON.stringify({ cmd: 'hello', levels, kind }));
    SM.open = true;
    emit({ type: 'open' });
  };
  ws.onmessage = (e) => {
    let m;
    try { m = JSON.parse(e.data); } catch { return; }
    if (m.kind === 'gate') { SM.gate = m; if (m.lang === 'de' || m.lang === 'en') lang = m.lang; }
    else if (m.type === 'state') SM.state = m;
    else if (m.type === 'micState') SM.mic = m;
    else if (m.type === 'levels') SM.levels = m;
    else if (m.channel === 'mic') SM.micLevels = m;
    emit(m);
  };
  ws.onclose = () => {
    if (socket !== ws) return;
    SM.open = false;
    emit({ type: 'closed' });
    setTimeout(() => connect(kind, levels), 1500);
  };
}

/** True while SoundManager's engine runs: the licence is ok and a state has arrived. */
const engineUp = () => SM.open && SM.gate?.state === 'ok' && !!SM.state;

// The window's host (WebView2); absent in a plain browser.
const webview = window.chrome?.webview;
const post = (m) => webview?.postMessage(m);
webview?.addEventListener('message', (e) => emit(typeof e.data === 'string' ? JSON.parse(e.data) : e.data));

/** h('div', { class: 'x', onclick }, child, 'text', [more]) */
function h(tag, props, ...children) {
  const el = document.createElement(tag);
  for (const [k, v] of Object.entries(props || {})) {
    if (v === undefined || v === null || v === false) continue;
    if (k === 'class') el.className = v;
    else if (k === 'text') el.textContent = v;
    else if (k === 'style') el.style.cssText = v;
    else if (k === 'data') Object.assign(el.dataset, v);
    else if (k.startsWith('on')) el.addEventListener(k.slice(2), v);
    else if (k in el) el[k] = v;
    else el.setAttribute(k, v === true ? '' : v);
  }
  for (const c of children.flat(Infinity))
    if (c !== null && c !== undefined && c !== false) el.append(c instanceof Node ? c : String(c));
  return el;
}

/** A range input; input events while dragging, so the sound follows the hand. */
function slider(value, min, max, step, oninput, title) {
  return h('input', { type: 'range', min, max, step, value, title, oninput: (e) => oninput(Number(e.target.value)) });
}

function toggle(checked, label, onchange, title) {
  return h('label', { class: 'toggle', title },
    h('input', { type: 'checkbox', checked, onchange: (e) => onchange(e.target.checked) }), h('span', { text: label }));
}

function select(options, value, onchange) {
  const s = h('select', { onchange: (e) => onchange(e.target.value) },
    options.map(([v, label]) => h('option', { value: v, text: label })));
  s.value = value;
  return s;
}

const pct = (v) => Math.round((v || 0) * 100) + ' %';

function meter(id) {
  return h('div', { class: 'meter' }, h('i', { data: { meter: id } }));
}

/** Meters are set in place on every levels message, without drawing the page again. */
function setMeter(id, v) {
  const el = document.querySelector(`[data-meter="${CSS.escape(id)}"]`);
  if (el) el.style.width = Math.min(100, Math.sqrt(Math.max(0, v)) * 100) + '%';
}

/** A key named as WPF's Key enum reads it. Letters and digits come from the virtual key, which follows
 *  the layout as RegisterHotKey does (Z on a German keyboard); the rest by position: ArrowUp → Up,
 *  F5, Space, Numpad1 and Home pass as they are. */
function keyName(e) {
  const vk = String.fromCharCode(e.keyCode);
  return /^[0-9A-Z]$/.test(vk) ? vk : e.code.replace(/^(Digit|Key|Arrow)/, '');
}

/** An input that takes a key combination such as "Ctrl+Alt+1"; Backspace clears it. */
function hotkeyInput(value, onset, placeholder) {
  return h('input', {
    class: 'hotkey', value: value || '', readOnly: true, placeholder: placeholder || T('Taste drücken', 'Press keys'),
    onkeydown: (e) => {
      e.preventDefault();
      if (e.key === 'Escape') { e.target.blur(); return; }
      if (e.key === 'Backspace' || e.key === 'Delete') { e.target.value = ''; onset(null); return; }
      if (['Control', 'Alt', 'Shift', 'Meta'].includes(e.key)) return;
      const mods = [e.ctrlKey && 'Ctrl', e.altKey && 'Alt', e.shiftKey && 'Shift', e.metaKey && 'Win'].filter(Boolean);
      // A shortcut needs a modifier.
      if (!mods.length) return;
      e.target.value = [...mods, keyName(e)].join('+');
      onset(e.target.value);
    },
  });
}

/** The licence state for people: why SoundManager is not running, and what can be done. */
function gatePanel(compact) {
  const g = SM.gate;
  if (!SM.open) return h('div', { class: 'gate' }, h('b', { text: T('Keine Verbindung zu SoundManager', 'No connection to SoundManager') }),
    h('p', { text: T('SoundManager läuft nicht oder startet gerade.', 'SoundManager is not running or still starting.') }));
  const title = !g || g.state === 'loading' ? T('SoundManager startet …', 'SoundManager is starting …')
    : g.state === 'blocked' ? T('Diese Installation ist gesperrt', 'This installation is blocked')
    : g.state === 'offline' ? T('Keine Verbindung zum Lizenzserver', 'No connection to the licence server')
    : T('Audio wird gestartet …', 'Starting audio …');
  return h('div', { class: 'gate ' + (g?.state || 'loading') },
    h('b', { text: title }),
    g?.message && h('p', { text: g.message }),
    !compact && g && h('p', { class: 'dim', text: [g.code && T('Code: ', 'Code: ') + g.code, T('Installation ', 'Installation ') + g.installId, 'v' + g.ver].filter(Boolean).join(' · ') }),
    g && g.state !== 'ok' && g.state !== 'loading' && h('button', { text: T('Erneut versuchen', 'Try again'), onclick: () => send('gate.retry') }));
}

/** replaceChildren that skips the null and false that conditional parts leave. */
function fill(el, ...children) {
  el.replaceChildren(...children.flat(Infinity).filter((c) => c !== null && c !== undefined && c !== false));
}

/** A slider with its value beside it; the value follows the hand before SoundManager answers. */
function ranged(value, min, max, step, fmt, oninput, title) {
  const out = h('span', { class: 'num', text: fmt(value) });
  const input = slider(value, min, max, step, (v) => { out.textContent = fmt(v); oninput(v); }, title);
  return h('span', { class: 'ranged' }, input, out);
}

/** Spectrum bars (32), filled in place from the levels. */
function spectrum(id) {
  return h('div', { class: 'spec', data: { spec: id } }, Array.from({ length: 32 }, () => h('i')));
}

function setSpectrum(id, bars) {
  const el = document.querySelector(`[data-spec="${CSS.escape(id)}"]`);
  if (!el) return;
  [...el.children].forEach((b, i) => { b.style.height = (bars ? bars[i] || 0 : 0) + '%'; });
}

/** Meters from a levels message, set in place for whatever the page shows. */
function paintLevels() {
  const l = SM.levels;
  if (!l) return;
  for (const el of document.querySelectorAll('[data-meter^="app:"]')) setMeter(el.dataset.meter, l.apps?.[el.dataset.meter.slice(4)] || 0);
  for (const el of document.querySelectorAll('[data-meter^="dev:"]')) setMeter(el.dataset.meter, l.devices?.[el.dataset.meter.slice(4)] || 0);
  for (const el of document.querySelectorAll('[data-spec^="app:"]')) setSpectrum(el.dataset.spec, l.spectrum?.[el.dataset.spec.slice(4)]);
}

/**
 * Draws again on each message, but not under a dragging hand or into a field being typed in:
 * that waits until the hand lets go or the field is left.
 */
function painter(draw) {
  let pending = false, down = false;
  const busy = () => down || !!document.activeElement?.matches('input[type=text], input[type=number], input.hotkey');
  const paint = () => { if (busy()) { pending = true; return; } pending = false; draw(); };
  const release = () => { down = false; if (pending) paint(); };
  addEventListener('pointerdown', () => { down = true; }, true);
  addEventListener('pointerup', release, true);
  addEventListener('pointercancel', release, true);
  addEventListener('blur', release);
  addEventListener('focusout', () => setTimeout(() => { if (pending) paint(); }));
  return paint;
}
