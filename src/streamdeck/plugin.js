// SoundManager for Stream Deck: one action that switches SoundManager to a chosen profile.
// Runs in the Stream Deck app's Node.js (global WebSocket); no SDK package, no build step.
'use strict';
const fs = require('fs');
const path = require('path');

// Stream Deck starts the plugin with -port, -pluginUUID, -registerEvent and -info.
const args = {};
for (let i = 2; i < process.argv.length - 1; i++)
  if (process.argv[i].startsWith('-')) args[process.argv[i].slice(1)] = process.argv[i + 1];

const keys = new Map();   // context -> { action, settings }
let profiles = [];        // [{ id, name }] from SoundManager's state
let inspector = null;     // { action, context } of the open property inspector
let api = null;           // the open connection to SoundManager
let retrying = null;

// --- Stream Deck ---

const sd = new WebSocket('ws://127.0.0.1:' + args.port);
const toDeck = (m) => { if (sd.readyState === WebSocket.OPEN) sd.send(JSON.stringify(m)); };
sd.onopen = () => toDeck({ event: args.registerEvent, uuid: args.pluginUUID });
// Without Stream Deck the plugin has nothing to do.
sd.onclose = () => process.exit(0);
sd.onmessage = (e) => {
  let m;
  try { m = JSON.parse(e.data); } catch { return; }
  const settings = m.payload?.settings;
  switch (m.event) {
    case 'willAppear':
    case 'didReceiveSettings':
      keys.set(m.context, { action: m.action, settings: settings || {} });
      title(m.context);
      break;
    case 'willDisappear':
      keys.delete(m.context);
      break;
    case 'keyDown': {
      const id = (settings || keys.get(m.context)?.settings || {}).profileId;
      // No SoundManager, or no profile picked yet: the key shows an alert.
      if (!api || !id) { toDeck({ event: 'showAlert', context: m.context }); break; }
      api.send(JSON.stringify({ cmd: 'profile.activate', id }));
      break;
    }
    case 'propertyInspectorDidAppear':
      inspector = { action: m.action, context: m.context };
      toInspector();
      break;
    case 'propertyInspectorDidDisappear':
      inspector = null;
      break;
    case 'sendToPlugin':
      inspector = { action: m.action, context: m.context };
      toInspector();
      break;
  }
};

/** The key's title is the name of its profile: SoundManager's current one, else the name stored when it was picked. */
function title(context) {
  const s = keys.get(context)?.settings || {};
  const p = profiles.find((x) => x.id === s.profileId);
  toDeck({ event: 'setTitle', context, payload: { title: p ? p.name : s.profileName || '', target: 0 } });
}

function toInspector() {
  if (!inspector) return;
  toDeck({ event: 'sendToPropertyInspector', action: inspector.action, context: inspector.context,
    payload: { profiles, connected: !!api } });
}

// --- SoundManager ---

function apiFile() {
  const dir = process.env.SOUNDMANAGER_DIR || path.join(process.env.APPDATA || '', 'SoundManager');
  return path.join(dir, 'api.json');
}

/** api.json is read on every try: SoundManager picks a new token (and maybe port) each start. */
function connect() {
  retrying = null;
  let cfg;
  try { cfg = JSON.parse(fs.readFileSync(apiFile(), 'utf8')); } catch { return retry(); }
  const ws = new WebSocket(`ws://127.0.0.1:${cfg.port}/ws?token=${encodeURIComponent(cfg.token)}`);
  ws.onopen = () => {
    api = ws;
    ws.send(JSON.stringify({ cmd: 'hello', levels: false, kind: 'streamdeck' }));
    toInspector();
  };
  ws.onmessage = (e) => {
    let m;
    try { m = JSON.parse(e.data); } catch { return; }
    if (m.type !== 'state' || !Array.isArray(m.profiles)) return;
    profiles = m.profiles.map((p) => ({ id: p.id, name: p.name }));
    for (const context of keys.keys()) title(context);
    toInspector();
  };
  // A refused or dropped connection ends in close; error alone needs nothing.
  ws.onerror = () => { };
  ws.onclose = () => {
    if (api === ws) { api = null; toInspector(); }
    retry();
  };
}

function retry() {
  if (!retrying) retrying = setTimeout(connect, 2000);
}

connect();
