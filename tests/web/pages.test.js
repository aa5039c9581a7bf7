// The three pages against a stand-in of the local API: each job's controls send the commands
// that ApiServer.Dispatch, App.OnHostCommand and MicEngine.Command take.
'use strict';
const { test, after } = require('node:test');
const assert = require('node:assert/strict');
const { startApi, open, close, gate, state, micState, slide } = require('./harness');

after(close);

/** The main page on a running engine, in a section; every test checks that nothing threw. */
async function main(section, extra = []) {
  const api = startApi([gate(), state(), micState(), ...extra]);
  const page = await open('index.html', api, section ? `?page=${section}` : '');
  await api.sent('hello', { kind: 'main', levels: true });
  await page.getByText('Gaming').first().waitFor();
  return { api, page, done: async () => { assert.deepEqual(page.errors, []); await page.close(); api.close(); } };
}

test('window chrome: title bar buttons, maximised state, quit', async () => {
  const { api, page, done } = await main();
  await page.getByTitle('Minimise').click();
  await page.getByTitle('Maximise').click();
  await page.evaluate(() => window.host({ type: 'window', maximized: true }));
  await page.getByTitle('Restore').click();
  await page.getByTitle('Close').click();
  assert.deepEqual(await page.evaluate(() => window.posted), ['win:min', 'win:max', 'win:max', 'win:close']);
  await page.getByRole('button', { name: 'Quit' }).click();
  await api.sent('app.quit');
  await done();
});

test('gate: not ok shows message, code and retry; an update offer installs and shows its progress', async () => {
  const offer = { v: '1.2.0', size: 52428800, req: true, notes: [{ v: '1.2.0', notes: 'Faster meters' }] };
  const api = startApi([gate('offline', { message: 'The server cannot be reached.', code: 'offline', update: offer })]);
  const page = await open('index.html', api);
  await page.getByText('The server cannot be reached.').waitFor();
  await page.getByText('Code: offline').waitFor();
  await page.getByRole('button', { name: 'Try again' }).click();
  await api.sent('gate.retry');
  await page.getByText('1.2.0: Faster meters').waitFor();
  await page.getByText('required').waitFor();
  await page.getByRole('button', { name: 'Install' }).click();
  await api.sent('update.start');
  api.push({ type: 'update', phase: 'download', progress: 0.5 });
  await page.getByText('Downloading … 50 %').waitFor();
  api.push({ type: 'update', phase: 'error', message: 'The downloaded file is not the genuine one.' });
  await page.getByText('not the genuine one').waitFor();
  assert.deepEqual(page.errors, []);
  await page.close(); api.close();
});

test('apps: volume, mute, mute all, levels, icon, routes with gain and delay', async () => {
  const { api, page, done } = await main('apps');
  const game = page.locator('section.app').first();
  assert.equal(await game.locator('img.icon').getAttribute('src'), `http://127.0.0.1:${api.port()}/icon/game.exe`);
  await slide(game.locator('input[type=range]').first(), 0.5);
  await api.sent('app.volume', { key: 'game.exe', value: 0.5 });
  await game.getByRole('button', { name: 'Sound on' }).click();
  await api.sent('app.mute', { key: 'game.exe', value: true });
  await page.getByRole('button', { name: 'Mute all', exact: true }).click();
  await api.sent('mute.all', { value: true });
  await game.getByRole('button', { name: 'Speakers' }).click();
  await api.sent('app.toggleRoute', { key: 'game.exe', deviceId: 'dSpk' });
  await game.getByRole('button', { name: 'Listening device only' }).click();
  await api.sent('app.setRoutes', { key: 'game.exe', deviceIds: [] });
  await slide(game.locator('.route input[type=range]'), 1.2);
  await api.sent('route.set', { key: 'game.exe', deviceId: 'dHead', gain: 1.2 });
  await game.locator('input.ms').fill('40');
  await game.locator('input.ms').press('Tab');
  await api.sent('route.set', { key: 'game.exe', deviceId: 'dHead', delayMs: 40 });
  api.push({ type: 'levels', apps: { 'game.exe': 0.25 }, devices: {}, spectrum: { 'game.exe': Array(32).fill(50) }, ducking: true });
  await page.getByText('Ducking').waitFor();
  assert.equal(await page.locator('[data-meter="app:game.exe"]').evaluate((el) => el.style.width), '50%');
  assert.equal(await page.locator('[data-spec="app:game.exe"] i').first().evaluate((el) => el.style.height), '50%');
  await done();
});

test('effects: EQ and preamp, balance, switches, copy EQ, forget', async () => {
  const { api, page, done } = await main('apps');
  const game = page.locator('section.app').first();
  await game.getByText('Effects').click();
  await game.getByLabel('EQ', { exact: true }).check();
  await api.sent('app.fx', { key: 'game.exe', eqOn: true });
  await slide(game.getByTitle('250 Hz'), 6);
  assert.deepEqual((await api.sent('app.fx', { key: 'game.exe', eq: [0, 0, 0, 6, 0, 0, 0, 0, 0, 0] })).eq.length, 10);
  await slide(game.getByTitle('Preamp'), -3);
  await api.sent('app.fx', { key: 'game.exe', preamp: -3 });
  for (const [label, field] of [['Mono', 'mono'], ['Night', 'night'], ['Level', 'level'], ['Duck', 'duck'], ['Voice app', 'voice']]) {
    await game.getByLabel(label, { exact: true }).check();
    await api.sent('app.fx', { key: 'game.exe', [field]: true });
  }
  await slide(game.locator('.ranged input').last(), -0.5);
  await api.sent('app.fx', { key: 'game.exe', balance: -0.5 });
  await game.locator('select').selectOption('chat.exe');
  await api.sent('app.copyEq', { key: 'game.exe', to: 'chat.exe' });
  await game.getByRole('button', { name: 'Forget rule' }).click();
  await api.sent('app.forget', { key: 'game.exe' });
  await done();
});

test('devices: listening device, cycle, volume, mute, unplugged shown as such', async () => {
  const { api, page, done } = await main('devices');
  await page.getByText('not plugged in').waitFor();
  await page.getByRole('button', { name: 'Listen here' }).first().click();
  await api.sent('global.set', { id: 'dSpk' });
  await page.getByRole('button', { name: 'Next listening device' }).click();
  await api.sent('global.cycle');
  const head = page.locator('section.card').first();
  await head.getByRole('button', { name: 'Sound on' }).click();
  await api.sent('device.mute', { id: 'dHead', value: true });
  await slide(head.locator('input[type=range]'), 0.3);
  await api.sent('device.volume', { id: 'dHead', value: 0.3 });
  await done();
});

test('profiles: activate, create, rename, hotkey, delete, export, import; failed hotkeys and switches shown', async () => {
  const { api, page, done } = await main('profiles');
  await page.getByRole('button', { name: 'Activate' }).click();
  await api.sent('profile.activate', { id: 'p2' });
  await page.getByPlaceholder('Name of the new profile').fill('Movie');
  await page.getByRole('button', { name: 'Create' }).click();
  await api.sent('profile.create', { name: 'Movie' });
  const work = page.locator('section.card').nth(1);
  await work.locator('input.name').fill('Office');
  await work.locator('input.name').press('Enter');
  await api.sent('profile.rename', { id: 'p2', name: 'Office' });
  await work.locator('input.hotkey').press('Control+Alt+Digit2');
  await api.sent('profile.hotkey', { id: 'p2', hotkey: 'Ctrl+Alt+2' });
  // On a German keyboard the key labelled Z sits where the US Y does: it is recorded as Z.
  await work.locator('input.hotkey').dispatchEvent('keydown', { code: 'KeyY', key: 'z', keyCode: 90, ctrlKey: true, altKey: true });
  await api.sent('profile.hotkey', { id: 'p2', hotkey: 'Ctrl+Alt+Z' });
  await work.getByRole('button', { name: 'Export …' }).click();
  await api.sent('profile.export', { id: 'p2' });
  await work.getByRole('button', { name: 'Delete' }).click();
  await work.getByRole('button', { name: 'Really delete?' }).click();
  await api.sent('profile.delete', { id: 'p2' });
  await page.getByRole('button', { name: 'Import …' }).click();
  await api.sent('profile.import');
  api.push({ type: 'hotkeys', failed: ['Ctrl+Alt+1'] });
  await page.getByText('Already taken, so off: Ctrl+Alt+1').waitFor();
  api.push({ type: 'profileSwitched', name: 'Work', source: 'hotkey' });
  await page.getByText('Profile: Work').waitFor();
  await done();
});

test('automations: add on a time range, switch off, delete', async () => {
  const { api, page, done } = await main('automations');
  await page.locator('select').first().selectOption('time');
  await page.getByPlaceholder('22:00-06:00').fill('22:00-06:00');
  await page.locator('select').nth(1).selectOption('p2');
  await page.getByRole('button', { name: 'Add' }).click();
  await api.sent('automation.add', { kind: 'time', match: '22:00-06:00', profileId: 'p2' });
  await page.getByTitle('On/off').locator('input').uncheck();
  await api.sent('automation.toggle', { id: 'a1', on: false });
  await page.locator('section.card').nth(1).getByRole('button', { name: 'Delete' }).click();
  await api.sent('automation.delete', { id: 'a1' });
  await done();
});

test('settings: every field, sink choice, fallback order, pill test and pop-ups', async () => {
  const { api, page, done } = await main('settings');
  const row = (text) => page.locator('.setting', { hasText: text });
  await row('Start with Windows').locator('input').uncheck();
  await api.sent('settings.set', { autostart: false });
  await row('Start in the tray').locator('input').uncheck();
  await api.sent('settings.set', { startMinimized: false });
  await row('Display on profile switch').locator('input[type=checkbox]').uncheck();
  await api.sent('settings.set', { pillOn: false });
  await slide(row('Display on profile switch').locator('input[type=range]'), 4);
  await api.sent('settings.set', { pillSeconds: 4 });
  await row('Sound on profile switch').locator('input').uncheck();
  await api.sent('settings.set', { switchSound: false });
  await row('Own display').locator('input').uncheck();
  await api.sent('settings.set', { ownVolumeOsd: false });
  await slide(row('Ducking').locator('input'), 0.5);
  await api.sent('settings.set', { duckLevel: 0.5 });
  await row('Hotkey for the overlay').locator('input.hotkey').press('Backspace');
  await api.sent('settings.set', { overlayHotkey: null });
  await row('Language').locator('select').selectOption('de');
  await api.sent('settings.set', { language: 'de' });
  await row('Pass-through device').locator('select').selectOption('none');
  await api.sent('settings.set', { sinkDeviceId: '' });
  await row('Pass-through device').locator('select').selectOption('detect');
  await api.sent('settings.set', { sinkDeviceId: null });
  await page.getByText('Active: Virtual').waitFor();
  await page.locator('select', { hasText: 'Add a device' }).selectOption('dHead');
  await api.sent('settings.set', { fallback: ['dSpk', 'dHead'] });
  await row('1. Speakers').getByRole('button', { name: '✕' }).click();
  await api.sent('settings.set', { fallback: [] });
  await row('Display on profile switch').getByRole('button', { name: 'Test' }).click();
  await api.sent('pill.test');
  await page.getByRole('button', { name: 'Overlay', exact: true }).click();
  await api.sent('overlay.toggle');
  await page.getByRole('button', { name: 'Tray pop-up' }).click();
  await api.sent('tray.toggle');
  await done();
});

test('microphone: watched only while shown; device, volume, mute, mode, presets, chain, monitor, output, test, calibrate, meters', async () => {
  const { api, page, done } = await main('mic');
  await api.sent('mic.watch', { on: true });
  // A hidden window lets the microphone go.
  await page.evaluate(() => { Object.defineProperty(document, 'hidden', { value: true, configurable: true }); document.dispatchEvent(new Event('visibilitychange')); });
  await api.sent('mic.watch', { on: false });
  await page.evaluate(() => { delete document.hidden; document.dispatchEvent(new Event('visibilitychange')); });
  api.got.length = 0;
  await page.locator('select').first().selectOption('m1');
  await api.sent('mic.set', { deviceId: 'm1' });
  await page.getByRole('button', { name: 'Make Windows default' }).click();
  await api.sent('mic.default', { id: 'm1' });
  await page.getByRole('button', { name: 'Live' }).click();
  await api.sent('mic.mute', { value: true });
  await slide(page.locator('.ranged input').first(), 0.4);
  await api.sent('mic.volume', { value: 0.4 });
  await page.locator('select').nth(1).selectOption('ptt');
  await api.sent('mic.set', { mode: 'ptt' });
  await page.getByRole('button', { name: 'Podcast' }).click();
  await api.sent('mic.preset', { name: 'podcast' });
  await page.getByLabel('Noise gate').check();
  await api.sent('mic.set', { gate: true });
  await slide(page.locator('.stage', { hasText: 'Compressor' }).locator('input[type=range]').first(), -24);
  await api.sent('mic.set', { compThresholdDb: -24 });
  await page.getByLabel('Monitor').check();
  await api.sent('mic.set', { monitor: true });
  await page.locator('.row', { hasText: 'Send the processed signal' }).locator('select').selectOption('cable');
  await api.sent('mic.set', { outputDeviceId: 'cable' });
  await page.getByRole('button', { name: 'Test take (5 s)' }).click();
  await api.sent('mic.test');
  await page.getByRole('button', { name: /Measure the noise/ }).click();
  await api.sent('mic.calibrate');
  // A take in progress shows its phase; a captured talk key arrives as its virtual-key code.
  api.push({ ...micState(), settings: { ...micState().settings, mode: 'ptt' }, test: 'recording' });
  await page.getByRole('button', { name: /Recording/ }).waitFor();
  await page.getByPlaceholder('Press a key').press('F9');
  await api.sent('mic.set', { talkKey: 120, talkKeyName: 'F9' });
  api.push({ channel: 'mic', inPeak: 0.25, inRms: 0.1, peak: 0.04, gr: 3.5, gate: true, noise: -62, clips: 0, agc: 0, spec: Array(32).fill(20) });
  await page.getByText('Reduction 3.5 dB').waitFor();
  await page.getByRole('button', { name: 'Settings' }).click();
  await api.sent('mic.watch', { on: false });
  await done();
});

test('tour on first start: steps through the sections and finishing marks it done', async () => {
  const first = state();
  first.settings.tourDone = false;
  const api = startApi([gate(), first, micState()]);
  const page = await open('index.html', api);
  await page.getByText('Welcome to SoundManager').waitFor();
  for (let i = 0; i < 3; i++) await page.getByRole('button', { name: 'Next' }).click();
  await page.getByText('4 / 4').waitFor();
  await page.getByRole('button', { name: 'Done' }).click();
  await api.sent('settings.set', { tourDone: true });
  assert.deepEqual(page.errors, []);
  await page.close(); api.close();
});

test('German follows the gate language', async () => {
  const api = startApi([gate('ok', { lang: 'de' }), state()]);
  const page = await open('index.html', api);
  await page.getByRole('button', { name: 'Einstellungen' }).waitFor();
  await page.getByRole('button', { name: 'Alle stumm' }).waitFor();
  assert.deepEqual(page.errors, []);
  await page.close(); api.close();
});

for (const kind of ['overlay', 'tray']) {
  test(`${kind} pop-up: profile, listening device, apps, height, Escape, main window`, async () => {
    const api = startApi([gate(), state()]);
    const page = await open(`${kind}.html`, api);
    await api.sent('hello', { kind });
    await page.getByRole('button', { name: 'Work' }).click();
    await api.sent('profile.activate', { id: 'p2' });
    await page.locator('select').selectOption('dSpk');
    await api.sent('global.set', { id: 'dSpk' });
    const chat = page.locator('.app', { hasText: 'Chat' });
    await chat.getByTitle('Mute').click();
    await api.sent('app.mute', { key: 'chat.exe', value: true });
    await slide(chat.locator('input[type=range]'), 0.2);
    await api.sent('app.volume', { key: 'chat.exe', value: 0.2 });
    await page.getByRole('button', { name: 'Mute all', exact: true }).click();
    await api.sent('mute.all', { value: true });
    await page.getByRole('button', { name: 'Open the main window' }).click();
    await api.sent('window.show');
    await page.keyboard.press('Escape');
    await page.evaluate(() => window.host({ type: 'shown' }));
    const posted = await page.evaluate(() => window.posted);
    assert.ok(posted.some((m) => /^popup:height:\d+$/.test(m)), posted.join());
    assert.ok(posted.includes('popup:hide'));
    if (kind === 'tray') {
      await page.getByRole('button', { name: 'Quit' }).click();
      await api.sent('app.quit');
    }
    assert.deepEqual(page.errors, []);
    await page.close(); api.close();
  });
}

test('pop-up without an engine shows the gate and the way to the main window', async () => {
  const api = startApi([gate('blocked', { message: 'This licence was withdrawn.' })]);
  const page = await open('tray.html', api);
  await page.getByText('This installation is blocked').waitFor();
  await page.getByText('This licence was withdrawn.').waitFor();
  await page.getByRole('button', { name: 'Open the main window' }).click();
  await api.sent('window.show');
  assert.deepEqual(page.errors, []);
  await page.close(); api.close();
});
