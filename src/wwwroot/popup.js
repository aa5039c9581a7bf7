// The two small pop-ups, overlay (hotkey) and tray (icon click): the everyday controls.
'use strict';

const kind = document.body.dataset.kind;   // "overlay" or "tray"
let height = 0;

const paint = painter(draw);

function draw() {
  document.documentElement.lang = lang;
  const root = document.getElementById('root');
  const s = SM.state;
  const head = h('div', { class: 'row head' }, h('b', { class: 'grow', text: 'SoundManager' }),
    engineUp() && h('span', { class: 'dim', text: s.profiles.find((p) => p.id === s.active)?.name || '' }));
  const footer = h('div', { class: 'row' },
    h('button', { class: engineUp() ? 'flat' : 'primary', text: T('Hauptfenster öffnen', 'Open the main window'), onclick: () => send('window.show') }),
    h('div', { class: 'grow' }),
    kind === 'tray' && h('button', { class: 'flat', text: T('Beenden', 'Quit'), onclick: () => send('app.quit') }));
  if (!engineUp()) fill(root, head, gatePanel(true), footer);
  else {
    const listening = s.devices.filter((d) => d.active);
    fill(root, head,
      h('div', { class: 'row wrap' }, s.profiles.map((p) => h('button', {
        class: 'chip' + (p.id === s.active ? ' on' : ''), text: p.name, onclick: () => send('profile.activate', { id: p.id }),
      }))),
      h('div', { class: 'row' }, h('span', { class: 'dim small', text: T('Hören auf', 'Listen on') }),
        select(listening.map((d) => [d.id, d.name]), listening.find((d) => d.isDefault)?.id || '', (v) => send('global.set', { id: v }))),
      s.apps.filter((a) => a.running).map((a) => h('div', { class: 'row app' },
        h('span', { class: 'grow name', text: a.name }),
        h('button', { class: 'mute' + (a.mute ? ' on' : ''), text: a.mute ? '🔇' : '🔊', title: a.mute ? T('Ton an', 'Unmute') : T('Stumm', 'Mute'),
          onclick: () => send('app.mute', { key: a.key, value: !a.mute }) }),
        slider(a.volume, 0, 1, 0.01, (v) => send('app.volume', { key: a.key, value: v }), T('Lautstärke', 'Volume')),
        meter('app:' + a.key))),
      h('div', { class: 'row' },
        h('button', { text: T('Alle stumm', 'Mute all'), onclick: () => send('mute.all', { value: true }) }),
        h('button', { text: T('Alle laut', 'Unmute all'), onclick: () => send('mute.all', { value: false }) })),
      footer);
  }
  paintLevels();
  // The window takes the page's height; it is told after every drawing.
  requestAnimationFrame(() => {
    const px = Math.ceil(root.getBoundingClientRect().height);
    if (px !== height) { height = px; post('popup:height:' + px); }
  });
}

addEventListener('keydown', (e) => { if (e.key === 'Escape') post('popup:hide'); });

on((m) => {
  if (m.type === 'levels') { paintLevels(); return; }
  if (m.channel === 'mic') return;
  // Shown again: draw afresh and tell the window the height anew.
  if (m.type === 'shown') { height = 0; draw(); return; }
  paint();
});

draw();
connect(kind, true);
