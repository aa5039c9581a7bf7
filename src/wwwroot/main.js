// The main window: every job in its own section, drawn from SoundManager's state.
'use strict';

const sections = [
  ['apps', () => T('Apps', 'Apps'), renderApps],
  ['devices', () => T('Geräte', 'Devices'), renderDevices],
  ['profiles', () => T('Profile', 'Profiles'), renderProfiles],
  ['automations', () => T('Automationen', 'Automations'), renderAutomations],
  ['mic', () => T('Mikrofon', 'Microphone'), renderMic],
  ['settings', () => T('Einstellungen', 'Settings'), renderSettings],
];
// ?page= opens a section (SOUNDMANAGER_PAGE).
let page = new URLSearchParams(location.search).get('page');
if (!sections.some((s) => s[0] === page)) page = 'apps';
let maximized = false, wasUp = false, ducking = false, update = null, failedHotkeys = [], toastTimer = 0, tourStep = 0, armed = null;
const openFx = new Set();
const draft = { kind: 'device', match: '', profileId: '' };

const paint = painter(draw);

/** The mic is only read while its section shows. */
function go(p) {
  if (page === 'mic' && p !== 'mic') send('mic.watch', { on: false });
  if (p === 'mic' && page !== 'mic') send('mic.watch', { on: true });
  page = p;
  draw();
  document.getElementById('main').scrollTop = 0;
}

// A hidden window shows no meter either: let the mic go, and take it again when the page shows.
document.addEventListener('visibilitychange', () => { if (page === 'mic') send('mic.watch', { on: !document.hidden }); });

function draw() {
  document.documentElement.lang = lang;
  const s = SM.state;
  fill(document.getElementById('bar'),
    h('div', { class: 'brand' }, h('b', { text: 'SoundManager' }),
      engineUp() && h('span', { class: 'dim', text: s.profiles.find((p) => p.id === s.active)?.name || '' })),
    h('div', { class: 'grow drag' }),
    h('button', { class: 'flat', text: T('Beenden', 'Quit'), onclick: () => send('app.quit') }),
    h('button', { class: 'win', title: T('Minimieren', 'Minimise'), text: '–', onclick: () => post('win:min') }),
    h('button', { class: 'win', title: maximized ? T('Wiederherstellen', 'Restore') : T('Maximieren', 'Maximise'), text: maximized ? '❐' : '□', onclick: () => post('win:max') }),
    h('button', { class: 'win close', title: T('Schließen', 'Close'), text: '✕', onclick: () => post('win:close') }));
  fill(document.getElementById('nav'), sections.map(([id, name]) =>
    h('button', { class: id === page ? 'on' : '', text: name(), disabled: !engineUp(), onclick: () => go(id) })));
  fill(document.getElementById('main'), updateBanner(), engineUp() ? sections.find((x) => x[0] === page)[2]() : gatePanel(false));
  fill(document.getElementById('tour'), tour());
  paintLevels();
  paintMic();
}

// --- update ---

/** Release notes as the feed gives them: strings, or objects with a version and text. */
function noteText(x) {
  if (typeof x === 'string') return x;
  if (Array.isArray(x)) return x.map(noteText).join(' · ');
  if (x && typeof x === 'object') return [x.v || x.version, noteText(x[lang] ?? x.notes ?? x.text ?? '')].filter(Boolean).join(': ');
  return '';
}

function updateBanner() {
  const u = SM.gate?.update;
  if (!u) return null;
  const busy = update && update.phase !== 'error';
  const phase = !update ? '' : update.phase === 'download' ? T('Lädt … ', 'Downloading … ') + pct(update.progress)
    : update.phase === 'verify' ? T('Prüft die Datei …', 'Checking the file …')
    : update.phase === 'install' ? T('Installiert, SoundManager startet neu …', 'Installing, SoundManager restarts …') : update.message;
  return h('section', { class: 'card update' + (u.req ? ' required' : '') },
    h('div', { class: 'row' },
      h('div', { class: 'grow' }, h('b', { text: T('Update auf ', 'Update to ') + u.v }),
        h('span', { class: 'dim', text: ` · ${(u.size / 1048576).toFixed(1)} MB` }),
        u.req && h('span', { class: 'badge warn', text: T('erforderlich', 'required') })),
      h('button', { class: 'primary', text: T('Installieren', 'Install'), disabled: busy, onclick: () => { update = null; send('update.start'); } })),
    Array.isArray(u.notes) && u.notes.length > 0 && h('ul', { class: 'notes' }, u.notes.slice(0, 5).map((n) => h('li', { text: noteText(n) }))),
    update && h('p', { class: update.phase === 'error' ? 'error' : 'dim', text: phase }),
    update?.phase === 'download' && h('div', { class: 'meter' }, h('i', { style: `width:${(update.progress || 0) * 100}%` })));
}

// --- apps ---

const deviceName = (id) => SM.state.devices.find((d) => d.id === id)?.name || id;
const bandLabel = (f) => (f >= 1000 ? f / 1000 + 'k' : String(f));

function renderApps() {
  const s = SM.state;
  return [
    h('div', { class: 'row head' }, h('h2', { class: 'grow', text: T('Apps', 'Apps') }),
      ducking && h('span', { class: 'badge lime', text: T('Ducking aktiv', 'Ducking') }),
      h('button', { text: T('Alle stumm', 'Mute all'), onclick: () => send('mute.all', { value: true }) }),
      h('button', { text: T('Alle laut', 'Unmute all'), onclick: () => send('mute.all', { value: false }) })),
    s.apps.length ? s.apps.map(appCard) : h('p', { class: 'dim', text: T('Gerade spielt keine App Ton ab.', 'No app is playing sound right now.') }),
  ];
}

function appCard(a) {
  const api = window.SM_API;
  const mode = {
    global: T('folgt dem Hörgerät', 'follows the listening device'),
    direct: T('direkt auf sein Gerät', 'straight to its device'),
    limited: T('Effekte brauchen das Zwischengerät', 'effects need the pass-through device'),
    managed: T('über SoundManager', 'through SoundManager'),
  }[a.mode] || a.mode;
  return h('section', { class: 'card app' + (a.running ? '' : ' idle') },
    h('div', { class: 'row' },
      a.hasIcon && api ? h('img', { class: 'icon', alt: '', src: `http://127.0.0.1:${api.port}/icon/${encodeURIComponent(a.key)}` })
        : h('div', { class: 'icon letter', text: (a.name || '?').slice(0, 1) }),
      h('div', { class: 'grow' }, h('b', { text: a.name }),
        h('div', { class: 'dim small', text: (a.running ? '' : T('ruht · ', 'idle · ')) + mode })),
      a.rule?.duck && h('span', { class: 'badge', text: T('wird geduckt', 'ducked') }),
      a.rule?.voice && h('span', { class: 'badge', text: T('Stimme', 'voice') }),
      h('button', { class: 'mute' + (a.mute ? ' on' : ''), text: a.mute ? T('Stumm', 'Muted') : T('Ton an', 'Sound on'),
        onclick: () => send('app.mute', { key: a.key, value: !a.mute }) }),
      ranged(a.volume, 0, 1, 0.01, pct, (v) => send('app.volume', { key: a.key, value: v }), T('Lautstärke', 'Volume'))),
    h('div', { class: 'row' }, meter('app:' + a.key), spectrum('app:' + a.key)),
    a.routable && outputs(a),
    a.routable && effects(a));
}

function outputs(a) {
  const routes = a.rule?.routes || [];
  return h('div', { class: 'outputs' },
    h('div', { class: 'row wrap' }, h('span', { class: 'dim small', text: T('Ausgänge:', 'Outputs:') }),
      SM.state.devices.map((d) => h('button', {
        class: 'chip' + (routes.some((r) => r.deviceId === d.id) ? ' on' : '') + (d.active ? '' : ' gone'),
        title: d.active ? null : T('nicht angeschlossen', 'not plugged in'), text: d.name,
        onclick: () => send('app.toggleRoute', { key: a.key, deviceId: d.id }),
      })),
      routes.length > 0 && h('button', { class: 'chip', text: T('Nur Hörgerät', 'Listening device only'),
        title: T('Alle Ausgänge lösen: die App folgt dem Hörgerät', 'Clear all outputs: the app follows the listening device'),
        onclick: () => send('app.setRoutes', { key: a.key, deviceIds: [] }) })),
    routes.map((r) => h('div', { class: 'row route' },
      h('span', { class: 'grow', text: '→ ' + deviceName(r.deviceId) }),
      h('span', { class: 'dim small', text: T('Pegel', 'Gain') }),
      ranged(r.gain, 0, 1.5, 0.01, pct, (v) => send('route.set', { key: a.key, deviceId: r.deviceId, gain: v })),
      h('span', { class: 'dim small', text: T('Verzögerung', 'Delay') }),
      h('input', { type: 'number', min: 0, max: 500, step: 5, value: r.delayMs, class: 'ms',
        onchange: (e) => send('route.set', { key: a.key, deviceId: r.deviceId, delayMs: Number(e.target.value) }) }),
      h('span', { class: 'dim small', text: 'ms' }))));
}

function effects(a) {
  const r = a.rule || {};
  const fx = (o) => send('app.fx', { key: a.key, ...o });
  // One copy per drawing, so moving several bands before the state comes back keeps them all.
  const eq = (r.eq || Array(10).fill(0)).slice();
  const others = SM.state.apps.filter((x) => x.routable && x.key !== a.key);
  const on = [r.eqOn && 'EQ', r.mono && 'Mono', r.night && T('Nacht', 'Night'), r.level && T('Ausgleich', 'Level')].filter(Boolean);
  return h('details', { open: openFx.has(a.key), ontoggle: (e) => (e.target.open ? openFx.add(a.key) : openFx.delete(a.key)) },
    h('summary', { text: T('Effekte', 'Effects') + (on.length ? ' · ' + on.join(', ') : '') }),
    h('div', { class: 'row wrap' },
      toggle(r.eqOn, 'EQ', (v) => fx({ eqOn: v })),
      toggle(r.mono, 'Mono', (v) => fx({ mono: v })),
      toggle(r.night, T('Nacht', 'Night'), (v) => fx({ night: v }), T('Zähmt laute Spitzen', 'Tames loud peaks')),
      toggle(r.level, T('Ausgleich', 'Level'), (v) => fx({ level: v }), T('Gleicht die Lautheit an', 'Evens out loudness')),
      toggle(r.duck, T('Ducken', 'Duck'), (v) => fx({ duck: v }), T('Leiser, während eine Sprach-App spricht', 'Quieter while a voice app talks')),
      toggle(r.voice, T('Sprach-App', 'Voice app'), (v) => fx({ voice: v }), T('Duckt die anderen, wenn sie spricht', 'Ducks the others while it talks'))),
    h('div', { class: 'eq' + (r.eqOn ? '' : ' off') },
      h('div', { class: 'band' }, slider(r.preamp || 0, -12, 12, 0.5, (v) => fx({ preamp: v }), T('Vorverstärkung', 'Preamp')), h('span', { text: 'Pre' })),
      SM.state.bands.map((f, i) => h('div', { class: 'band' },
        slider(eq[i], -12, 12, 0.5, (v) => { eq[i] = v; fx({ eq: eq.slice() }); }, `${bandLabel(f)} Hz`), h('span', { text: bandLabel(f) })))),
    h('div', { class: 'row' }, h('span', { class: 'dim small', text: T('Balance', 'Balance') }),
      ranged(r.balance || 0, -1, 1, 0.05, (v) => (v === 0 ? T('Mitte', 'Centre') : (v < 0 ? 'L ' : 'R ') + Math.round(Math.abs(v) * 100)), (v) => fx({ balance: v }))),
    h('div', { class: 'row' },
      others.length > 0 && select([['', T('EQ kopieren nach …', 'Copy EQ to …')], ...others.map((x) => [x.key, x.name])], '',
        (to) => to && send('app.copyEq', { key: a.key, to })),
      h('div', { class: 'grow' }),
      a.rule && h('button', { class: 'flat', text: T('Regel vergessen', 'Forget rule'), onclick: () => send('app.forget', { key: a.key }) })));
}

// --- devices ---

function renderDevices() {
  const kinds = { headphones: '🎧', monitor: '🖥', digital: '⌁', virtual: '◌', speaker: '🔈' };
  return [
    h('div', { class: 'row head' }, h('h2', { class: 'grow', text: T('Geräte', 'Devices') }),
      h('button', { text: T('Nächstes Hörgerät', 'Next listening device'), onclick: () => send('global.cycle') })),
    SM.state.devices.map((d) => h('section', { class: 'card' + (d.active ? '' : ' gone') },
      h('div', { class: 'row' }, h('span', { class: 'kind', text: kinds[d.kind] || '🔈' }),
        h('div', { class: 'grow' }, h('b', { text: d.name }),
          h('div', { class: 'dim small', text: d.isDefault ? T('Hier hörst du', 'You listen here') : d.active ? '' : T('nicht angeschlossen', 'not plugged in') })),
        d.active && !d.isDefault && h('button', { text: T('Hier hören', 'Listen here'), onclick: () => send('global.set', { id: d.id }) }),
        d.active && h('button', { class: 'mute' + (d.mute ? ' on' : ''), text: d.mute ? T('Stumm', 'Muted') : T('Ton an', 'Sound on'),
          onclick: () => send('device.mute', { id: d.id, value: !d.mute }) }),
        d.active && ranged(d.volume, 0, 1, 0.01, pct, (v) => send('device.volume', { id: d.id, value: v }))),
      d.active && meter('dev:' + d.id))),
  ];
}

// --- profiles ---

function renderProfiles() {
  const s = SM.state;
  const name = h('input', { type: 'text', placeholder: T('Name des neuen Profils', 'Name of the new profile') });
  return [
    h('div', { class: 'row head' }, h('h2', { class: 'grow', text: T('Profile', 'Profiles') }),
      name, h('button', { class: 'primary', text: T('Anlegen', 'Create'), onclick: () => send('profile.create', { name: name.value }) }),
      h('button', { text: T('Importieren …', 'Import …'), onclick: () => send('profile.import') })),
    h('p', { class: 'dim small', text: T('Ein neues Profil übernimmt, was gerade eingestellt ist.', 'A new profile takes over what is set right now.') }),
    failedHotkeys.length > 0 && h('p', { class: 'error', text: T('Schon belegt, daher aus: ', 'Already taken, so off: ') + failedHotkeys.join(', ') }),
    s.profiles.map((p) => h('section', { class: 'card' + (p.id === s.active ? ' active' : '') },
      h('div', { class: 'row' },
        h('input', { type: 'text', class: 'name grow', value: p.name, title: T('Umbenennen', 'Rename'),
          onchange: (e) => send('profile.rename', { id: p.id, name: e.target.value }) }),
        p.id === s.active ? h('span', { class: 'badge lime', text: T('aktiv', 'active') })
          : h('button', { class: 'primary', text: T('Aktivieren', 'Activate'), onclick: () => send('profile.activate', { id: p.id }) })),
      h('ul', { class: 'desc' }, (p.desc || []).map((line) => h('li', { text: line }))),
      h('div', { class: 'row' }, h('span', { class: 'dim small', text: T('Tastenkürzel', 'Hotkey') }),
        hotkeyInput(p.hotkey, (v) => send('profile.hotkey', { id: p.id, hotkey: v })),
        h('div', { class: 'grow' }),
        h('button', { class: 'flat', text: T('Exportieren …', 'Export …'), onclick: () => send('profile.export', { id: p.id }) }),
        s.profiles.length > 1 && h('button', { class: 'flat danger', text: armed === p.id ? T('Wirklich löschen?', 'Really delete?') : T('Löschen', 'Delete'),
          // The first click arms, the second deletes.
          onclick: () => { if (armed === p.id) { armed = null; send('profile.delete', { id: p.id }); } else { armed = p.id; draw(); } } })))),
  ];
}

// --- automations ---

function renderAutomations() {
  const s = SM.state;
  const kinds = { device: T('Gerät angeschlossen', 'Device plugged in'), app: T('App startet', 'App starts'), time: T('Uhrzeit', 'Time of day') };
  if (!s.profiles.some((p) => p.id === draft.profileId)) draft.profileId = s.active;
  let match;
  if (draft.kind === 'device') {
    const devs = s.devices.filter((d) => d.active);
    if (!devs.some((d) => d.id === draft.match)) draft.match = devs[0]?.id || '';
    match = select(devs.map((d) => [d.id, d.name]), draft.match, (v) => { draft.match = v; });
  } else if (draft.kind === 'app') {
    match = h('input', { type: 'text', list: 'app-keys', value: draft.match, placeholder: 'spotify.exe', oninput: (e) => { draft.match = e.target.value.trim().toLowerCase(); } });
  } else {
    match = h('input', { type: 'text', value: draft.match, placeholder: '22:00-06:00', oninput: (e) => { draft.match = e.target.value.trim(); } });
  }
  const add = () => {
    // A time range is "HH:MM-HH:MM"; AudioEngine ignores anything else.
    if (!draft.match || (draft.kind === 'time' && !/^\d{1,2}:\d{2}-\d{1,2}:\d{2}$/.test(draft.match))) return;
    const matchName = draft.kind === 'device' ? deviceName(draft.match) : draft.kind === 'app' ? s.apps.find((x) => x.key === draft.match)?.name : null;
    send('automation.add', { kind: draft.kind, match: draft.match, matchName, profileId: draft.profileId });
    draft.match = '';
  };
  return [
    h('div', { class: 'row head' }, h('h2', { class: 'grow', text: T('Automationen', 'Automations') })),
    h('section', { class: 'card' }, h('div', { class: 'row wrap' },
      select(Object.entries(kinds), draft.kind, (v) => { draft.kind = v; draft.match = ''; draw(); }),
      match,
      h('span', { text: '→' }),
      select(s.profiles.map((p) => [p.id, p.name]), draft.profileId, (v) => { draft.profileId = v; }),
      h('button', { class: 'primary', text: T('Hinzufügen', 'Add'), onclick: add })),
      h('datalist', { id: 'app-keys' }, s.apps.filter((x) => x.routable).map((x) => h('option', { value: x.key, text: x.name }))),
      draft.kind === 'time' && h('p', { class: 'dim small', text: T('Von–bis, zum Beispiel 22:00-06:00; schaltet beim Beginn um.', 'From–to, for example 22:00-06:00; switches when it begins.') })),
    s.automations.length === 0 && h('p', { class: 'dim', text: T('Noch keine Automation.', 'No automation yet.') }),
    s.automations.map((a) => h('section', { class: 'card row' + (a.on ? '' : ' idle') },
      toggle(a.on, '', (v) => send('automation.toggle', { id: a.id, on: v }), T('An/aus', 'On/off')),
      h('div', { class: 'grow' }, h('b', { text: `${kinds[a.kind] || a.kind}: ${a.matchName || a.match}` }),
        h('div', { class: 'dim small', text: '→ ' + (s.profiles.find((p) => p.id === a.profileId)?.name || '?') })),
      h('button', { class: 'flat danger', text: T('Löschen', 'Delete'), onclick: () => send('automation.delete', { id: a.id }) }))),
  ];
}

// --- settings ---

function renderSettings() {
  const st = SM.state.settings, sink = SM.state.sink, outs = SM.state.outputs;
  const set = (o) => send('settings.set', o);
  const fallback = st.fallback || [];
  const move = (i, d) => { const f = fallback.slice(); [f[i], f[i + d]] = [f[i + d], f[i]]; set({ fallback: f }); };
  const outName = (id) => outs.find((o) => o.id === id)?.name || deviceName(id);
  const sinkText = !sink.available ? T('Dieses Windows kann Apps nicht einzeln umleiten.', 'This Windows cannot send apps to devices one by one.')
    : sink.paused ? T('Pausiert: außer dem Zwischengerät gibt es keinen Ausgang.', 'Paused: there is no output besides the pass-through device.')
    : sink.id ? (sink.owning ? T('Aktiv: ', 'Active: ') : T('Gefunden: ', 'Found: ')) + sink.name
    : T('Kein Zwischengerät: EQ, Effekte und mehrere Ausgänge sind aus.', 'No pass-through device: EQ, effects and multiple outputs are off.');
  const row = (label, ...control) => h('div', { class: 'row setting' }, h('span', { class: 'grow', text: label }), ...control);
  return [
    h('div', { class: 'row head' }, h('h2', { class: 'grow', text: T('Einstellungen', 'Settings') })),
    h('section', { class: 'card' },
      row(T('Mit Windows starten', 'Start with Windows'), toggle(st.autostart, '', (v) => set({ autostart: v }))),
      row(T('Beim Autostart nur im Tray', 'Start in the tray on autostart'), toggle(st.startMinimized, '', (v) => set({ startMinimized: v }))),
      row(T('Sprache', 'Language'), select([['auto', T('Automatisch', 'Automatic')], ['de', 'Deutsch'], ['en', 'English']], st.language, (v) => set({ language: v })))),
    h('section', { class: 'card' },
      row(T('Anzeige beim Profilwechsel', 'Display on profile switch'), toggle(st.pillOn, '', (v) => set({ pillOn: v })),
        ranged(st.pillSeconds, 0.5, 10, 0.5, (v) => v + ' s', (v) => set({ pillSeconds: v })),
        h('button', { text: T('Testen', 'Test'), onclick: () => send('pill.test') })),
      row(T('Ton beim Profilwechsel', 'Sound on profile switch'), toggle(st.switchSound, '', (v) => set({ switchSound: v }))),
      row(T('Eigene Anzeige für die Lautstärketasten', 'Own display for the volume keys'), toggle(st.ownVolumeOsd, '', (v) => set({ ownVolumeOsd: v }))),
      row(T('Ducking: andere Apps auf', 'Ducking: other apps down to'), ranged(st.duckLevel, 0, 1, 0.05, pct, (v) => set({ duckLevel: v }))),
      row(T('Tastenkürzel fürs Overlay', 'Hotkey for the overlay'), hotkeyInput(st.overlayHotkey, (v) => set({ overlayHotkey: v })),
        h('button', { text: T('Overlay', 'Overlay'), onclick: () => send('overlay.toggle') }),
        h('button', { text: T('Tray-Fenster', 'Tray pop-up'), onclick: () => send('tray.toggle') }))),
    h('section', { class: 'card' },
      row(T('Zwischengerät', 'Pass-through device'),
        select([['detect', T('Automatisch erkennen', 'Detect')], ['none', T('Keins', 'None')], ...outs.map((o) => [o.id, o.name])],
          st.sinkDeviceId == null ? 'detect' : st.sinkDeviceId === '' ? 'none' : st.sinkDeviceId,
          // null lets SoundManager detect one by name, "" turns it off.
          (v) => set({ sinkDeviceId: v === 'detect' ? null : v === 'none' ? '' : v }))),
      h('p', { class: 'dim small', text: sinkText }),
      h('b', { text: T('Ersatzgeräte, der Reihe nach', 'Fallback devices, in order') }),
      h('p', { class: 'dim small', text: T('Wenn ein gewähltes Gerät fehlt, nimmt SoundManager das erste vorhandene hieraus.', 'When a chosen device is missing, SoundManager takes the first present one from here.') }),
      fallback.map((id, i) => row(`${i + 1}. ${outName(id)}`,
        h('button', { class: 'flat', text: '↑', disabled: i === 0, onclick: () => move(i, -1) }),
        h('button', { class: 'flat', text: '↓', disabled: i === fallback.length - 1, onclick: () => move(i, 1) }),
        h('button', { class: 'flat danger', text: '✕', onclick: () => set({ fallback: fallback.filter((x) => x !== id) }) }))),
      outs.some((o) => !fallback.includes(o.id)) && select([['', T('Gerät hinzufügen …', 'Add a device …')], ...outs.filter((o) => !fallback.includes(o.id)).map((o) => [o.id, o.name])], '',
        (v) => v && set({ fallback: [...fallback, v] }))),
    h('p', { class: 'dim small', text: SM.gate ? `SoundManager ${SM.gate.ver} · ${T('Installation', 'Installation')} ${SM.gate.installId}` : '' }),
  ];
}

// --- microphone ---

const micStages = () => [
  ['hpf', T('Trittschallfilter', 'High-pass'), [['hpfHz', 'Hz', 40, 250, 5]]],
  ['denoise', T('Rauschunterdrückung', 'Noise reduction'), [['denoiseDb', 'dB', 3, 30, 1]]],
  ['gate', T('Noise Gate', 'Noise gate'), [['gateOpenDb', T('öffnet ab dB', 'opens at dB'), -70, -10, 1], ['gateHoldMs', T('Halten ms', 'Hold ms'), 0, 1000, 10], ['gateReleaseMs', T('Ausklang ms', 'Release ms'), 20, 1000, 10]]],
  ['eq', 'EQ', []],
  ['comp', T('Kompressor', 'Compressor'), [['compThresholdDb', T('Schwelle dB', 'Threshold dB'), -50, 0, 1], ['compRatio', T('Verhältnis', 'Ratio'), 1, 20, 0.5], ['compAttackMs', T('Ansprache ms', 'Attack ms'), 0.5, 100, 0.5], ['compReleaseMs', T('Ausklang ms', 'Release ms'), 10, 1000, 10], ['compMakeupDb', T('Aufholen dB', 'Make-up dB'), 0, 18, 0.5]]],
  ['deEss', T('De-Esser', 'De-esser'), [['deEssDb', 'dB', 1, 12, 0.5]]],
  ['agc', T('Automatischer Pegel', 'Auto level'), [['agcTargetDb', T('Ziel dB', 'Target dB'), -30, -10, 1]]],
  ['limiter', T('Limiter', 'Limiter'), [['limiterDb', T('Decke dB', 'Ceiling dB'), -12, 0, 0.5]]],
];

function renderMic() {
  const m = SM.mic;
  if (!m) return h('p', { class: 'dim', text: T('Das Mikrofon wird gelesen …', 'Reading the microphone …') });
  const c = m.settings, cur = m.current;
  const set = (o) => send('mic.set', o);
  const play = (m.playback || []).map((p) => [p.id, p.name + (p.virt ? ' ◌' : '')]);
  const presets = [['off', T('Aus', 'Off')], ['clear', T('Klar', 'Clear')], ['podcast', 'Podcast'], ['stream', 'Stream'], ['noisy', T('Laute Umgebung', 'Noisy room')]];
  const gains = (c.eqGains || Array(10).fill(0)).slice();
  const test = { recording: T('Nimmt auf … sprich jetzt', 'Recording … speak now'), playing: T('Spielt ab …', 'Playing back …') }[m.test];
  return [
    h('div', { class: 'row head' }, h('h2', { class: 'grow', text: T('Mikrofon', 'Microphone') })),
    m.error && h('p', { class: 'error', text: m.error }),
    h('section', { class: 'card' },
      h('div', { class: 'row' },
        select([['', T('Windows-Standard (Kommunikation)', 'Windows default (communications)')], ...m.microphones.map((x) => [x.id, x.name + (x.isComms ? ' ★' : '')])],
          c.deviceId || '', (v) => set({ deviceId: v || null })),
        cur && h('button', { text: T('Als Windows-Standard', 'Make Windows default'), onclick: () => send('mic.default', { id: cur.id }) })),
      cur ? h('div', { class: 'row' },
        h('span', { class: 'grow dim small', text: cur.format || '' }),
        h('button', { class: 'mute' + (cur.muted ? ' on' : ''), text: cur.muted ? T('Stumm', 'Muted') : T('Offen', 'Live'), onclick: () => send('mic.mute', { value: !cur.muted }) }),
        ranged(cur.level, 0, 1, 0.01, pct, (v) => send('mic.volume', { value: v })))
        : h('p', { class: 'dim', text: T('Kein Mikrofon gefunden.', 'No microphone found.') }),
      h('div', { class: 'row' }, h('span', { class: 'dim small', text: T('Eingang', 'Input') }), meter('mic:in'),
        h('span', { class: 'dim small', text: T('Ausgang', 'Output') }), meter('mic:out')),
      h('div', { class: 'row' }, spectrum('mic'), h('span', { class: 'dim small', data: { micinfo: '' } }))),
    h('section', { class: 'card' },
      h('div', { class: 'row wrap' }, h('span', { class: 'grow', text: T('Modus', 'Mode') }),
        select([['open', T('Offen', 'Open')], ['ptt', T('Push-to-Talk', 'Push to talk')], ['ptm', T('Push-to-Mute', 'Push to mute')]], c.mode, (v) => set({ mode: v })),
        c.mode !== 'open' && h('input', { class: 'hotkey', readOnly: true, value: c.talkKeyName || '', placeholder: T('Taste drücken', 'Press a key'),
          // The key code is Windows' virtual-key code, which the tick polls.
          onkeydown: (e) => { e.preventDefault(); if (e.key === 'Escape') { e.target.blur(); return; } e.target.value = keyName(e) || e.key; set({ talkKey: e.keyCode, talkKeyName: e.target.value }); } })),
      h('div', { class: 'row' }, h('span', { class: 'grow', text: T('Tastenkürzel Stumm', 'Mute hotkey') }), hotkeyInput(c.muteHotkey, (v) => set({ muteHotkey: v })))),
    h('section', { class: 'card' },
      h('div', { class: 'row wrap' }, h('span', { class: 'grow', text: T('Voreinstellung', 'Preset') }),
        presets.map(([id, name]) => h('button', { class: 'chip' + (c.preset === id ? ' on' : ''), text: name, onclick: () => send('mic.preset', { name: id }) }))),
      h('div', { class: 'row' }, h('span', { class: 'grow', text: T('Vorverstärkung', 'Gain') }), ranged(c.gainDb, -12, 24, 0.5, (v) => v + ' dB', (v) => set({ gainDb: v }))),
      micStages().map(([flag, name, fields]) => h('div', { class: 'stage' },
        h('div', { class: 'row' }, toggle(c[flag], name, (v) => set({ [flag]: v }))),
        c[flag] && fields.map(([field, label, min, max, step]) => h('div', { class: 'row' }, h('span', { class: 'grow dim small', text: label }),
          ranged(c[field], min, max, step, (v) => String(v), (v) => set({ [field]: v })))),
        c[flag] && flag === 'eq' && h('div', { class: 'eq' }, SM.state.bands.map((f, i) => h('div', { class: 'band' },
          slider(gains[i], -12, 12, 0.5, (v) => { gains[i] = v; set({ eqGains: gains.slice() }); }, `${bandLabel(f)} Hz`), h('span', { text: bandLabel(f) }))))))),
    h('section', { class: 'card' },
      h('div', { class: 'row wrap' }, toggle(c.monitor, T('Mithören', 'Monitor'), (v) => set({ monitor: v })),
        select([['', T('auf dem Hörgerät', 'on the listening device')], ...play], c.monitorDeviceId || '', (v) => set({ monitorDeviceId: v || null })),
        ranged(c.monitorVolume, 0, 1.5, 0.05, pct, (v) => set({ monitorVolume: v }))),
      h('div', { class: 'row wrap' }, h('span', { class: 'grow', text: T('Bearbeitetes Signal ausgeben auf', 'Send the processed signal to') }),
        select([['', T('aus', 'off')], ...play], c.outputDeviceId || '', (v) => set({ outputDeviceId: v || null }))),
      h('div', { class: 'row wrap' },
        h('button', { text: test || T('Probeaufnahme (5 s)', 'Test take (5 s)'), disabled: !!test, onclick: () => send('mic.test') }),
        h('button', { text: T('Rauschen einmessen (3 s still sein)', 'Measure the noise (3 s of quiet)'), onclick: () => send('mic.calibrate') }))),
  ];
}

function paintMic() {
  const l = SM.micLevels;
  if (!l || page !== 'mic') return;
  setMeter('mic:in', l.inPeak);
  setMeter('mic:out', l.peak);
  setSpectrum('mic', l.spec);
  const info = document.querySelector('[data-micinfo]');
  if (info) info.textContent = [T('Gate ', 'Gate ') + (l.gate ? T('offen', 'open') : T('zu', 'closed')),
    T('Reduktion ', 'Reduction ') + l.gr.toFixed(1) + ' dB', T('Rauschen ', 'Noise ') + Math.round(l.noise) + ' dB',
    l.agc ? 'AGC ' + l.agc.toFixed(1) + ' dB' : '', l.clips ? T('Übersteuert: ', 'Clipped: ') + l.clips : ''].filter(Boolean).join(' · ');
}

// --- first-start tour ---

const tourSteps = () => [
  ['apps', T('Willkommen bei SoundManager', 'Welcome to SoundManager'), T('Jede App bekommt hier ihr Gerät, ihre Lautstärke und ihre Effekte.', 'Here every app gets its device, its volume and its effects.')],
  ['apps', T('Ausgänge', 'Outputs'), T('Tippe bei einer App ein oder mehrere Geräte an. Ohne Auswahl folgt sie dem Hörgerät.', 'Pick one or more devices for an app. Without a pick it follows the listening device.')],
  ['profiles', T('Profile', 'Profiles'), T('Ein Profil merkt sich alles. Wechsle per Klick, Tastenkürzel, Automation oder Stream Deck.', 'A profile remembers everything. Switch by click, hotkey, automation or Stream Deck.')],
  ['mic', T('Mikrofon', 'Microphone'), T('Filter, Push-to-Talk und eine Probeaufnahme für deine Stimme.', 'Filters, push to talk and a test take for your voice.')],
];

function tour() {
  if (!engineUp() || SM.state.settings.tourDone) return null;
  const steps = tourSteps(), [, title, text] = steps[tourStep], last = tourStep === steps.length - 1;
  const finish = () => { send('settings.set', { tourDone: true }); tourStep = 0; };
  const step = (d) => { tourStep += d; go(steps[tourStep][0]); };
  return h('div', { class: 'tour' },
    h('div', { class: 'dim small', text: `${tourStep + 1} / ${steps.length}` }),
    h('b', { text: title }), h('p', { text }),
    h('div', { class: 'row' },
      h('button', { class: 'flat', text: T('Überspringen', 'Skip'), onclick: finish }),
      h('div', { class: 'grow' }),
      tourStep > 0 && h('button', { text: T('Zurück', 'Back'), onclick: () => step(-1) }),
      h('button', { class: 'primary', text: last ? T('Fertig', 'Done') : T('Weiter', 'Next'), onclick: last ? finish : () => step(1) })));
}

// --- messages ---

function toast(text) {
  const t = document.getElementById('toast');
  t.textContent = text;
  t.classList.add('show');
  clearTimeout(toastTimer);
  toastTimer = setTimeout(() => t.classList.remove('show'), 2500);
}

on((m) => {
  // Levels come twenty times a second: only a change of ducking draws the page again.
  if (m.type === 'levels' && !!m.ducking === ducking) { paintLevels(); return; }
  if (m.channel === 'mic') { paintMic(); return; }
  if (m.type === 'levels') ducking = !!m.ducking;
  else if (m.type === 'window') maximized = !!m.maximized;
  else if (m.type === 'update') update = m;
  else if (m.type === 'hotkeys') failedHotkeys = m.failed || [];
  else if (m.type === 'profileSwitched') toast(T('Profil: ', 'Profile: ') + m.name);
  // mic.watch only reaches a running engine: ask again whenever one comes up.
  const up = engineUp();
  if (up && !wasUp && page === 'mic' && !document.hidden) send('mic.watch', { on: true });
  wasUp = up;
  paint();
});

draw();
connect('main', true);
