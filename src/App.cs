/*
 * Runs a tray-resident desktop app that starts the audio engine only while the licence state is
 * Ok, serves a local API to its web-based windows, and relays that API's commands back onto the UI
 * thread. OnStartup builds the shared pieces in order: the single-instance events, config,
 * licence, API server, microphone, shortcut hooks, windows and tray icon. Licence changes arrive
 * through OnGate, which creates or tears down the AudioEngine. Engine events are marshalled
 * through the Dispatcher and ignored once their engine has been replaced. Quit disposes every part
 * once, guarded by the quitting flag, and then ends the process.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using SoundManager.Api;
using SoundManager.Audio;
using SoundManager.Core;
using SoundManager.Ui;

namespace SoundManager;

/// <summary>
/// Keeps the app alive in the tray, shows exactly one main window, shows the small hotkey
/// windows on demand and starts and stops the audio engine with the licence state.
/// </summary>
internal sealed class App : System.Windows.Application
{
    /// <summary>
    /// Set from the command line; together with the StartMinimized setting it decides whether the
    /// main window opens at launch.
    /// </summary>
    readonly bool startHidden;

    /// <summary>
    /// Named, system-wide events shared with any other copy of the app. Show wakes this instance,
    /// and Shown is set back to acknowledge it.
    /// </summary>
    EventWaitHandle showSignal;
    EventWaitHandle shownSignal;
    AudioEngine engine;
    ApiServer api;
    Licence licence;
    MicEngine mic;
    MainWindow main;
    PopupWindow overlay;
    PopupWindow tray;
    PillWindow pill;
    Hotkeys hotkeys;
    VolumeKeys volumeKeys;
    /// <summary>
    /// Last applied combination of all shortcut strings, used to skip re-registering when nothing
    /// changed. Null means the shortcuts and autostart must be applied again on the next state.
    /// </summary>
    string hotkeySignature;
    NotifyIcon icon;
    bool autostart;
    /// <summary>
    /// Once set, OnGate and the show-listener thread do nothing more, and Quit does not run twice.
    /// </summary>
    bool quitting;
    bool updating;
    bool pillOn = true;
    bool soundOn = true;
    /// <summary>
    /// Default for how long the pill stays up; overwritten from the config at startup and from each
    /// engine state.
    /// </summary>
    double pillSeconds = 2;
    string language = "auto";

    public App(bool startHidden)
    {
        this.startHidden = startHidden;
        // Closing windows must not end the process; the app lives in the tray until Quit calls
        // Shutdown explicitly.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
    }

    /// <summary>The app icon as a WPF image.</summary>
    public static System.Windows.Media.ImageSource WindowIcon() =>
        System.Windows.Media.Imaging.BitmapFrame.Create(
            typeof(App).Assembly.GetManifestResourceStream("app.ico")!,
            System.Windows.Media.Imaging.BitmapCreateOptions.None,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // A second copy of the app must surface the running one instead of starting another.
        showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, Store.Instance + ".Show");
        // Clears a Show signal that might still be set before this instance started listening, so
        // the window is not revealed for no reason.
        showSignal.Reset();
        shownSignal = new EventWaitHandle(false, EventResetMode.AutoReset, Store.Instance + ".Shown");

        // Background listener for the Show event. Each wake sets Shown for the caller and reveals
        // the main window on the UI thread. Quit sets Show after raising quitting, which lets the
        // loop exit.
        new Thread(() =>
        {
            while (showSignal.WaitOne())
            {
                if (quitting)
                {
                    break;
                }

                shownSignal.Set();
                Dispatcher.BeginInvoke(() => main?.Reveal());
            }
        }) { IsBackground = true }.Start();

        // On a crash the error is logged and devices are restored before the process goes down.
        AppDomain.CurrentDomain.UnhandledException += (_, a) =>
        {
            LogError(a.ExceptionObject as Exception);
            AudioEngine.EmergencyRestore();
        };

        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            // Safety net if the normal shutdown below is skipped.
            AudioEngine.EmergencyRestore();
        };

        // UI-thread exceptions are logged and marked handled, so the tray app keeps running
        // instead of closing.
        DispatcherUnhandledException += (_, a) =>
        {
            LogError(a.Exception);
            a.Handled = true;
        };

        // Started hidden, the app runs at raised priority for its first seconds.
        if (startHidden)
        {
            // Priority stays AboveNormal for 25 seconds, then a one-shot timer lowers it to
            // Normal. Any failure to change priority is ignored.
            try
            {
                Process me = Process.GetCurrentProcess();
                me.PriorityClass = ProcessPriorityClass.AboveNormal;
                var calm = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(25) };
                calm.Tick += (_, _) =>
                {
                    calm.Stop();
                    try { me.PriorityClass = ProcessPriorityClass.Normal; } catch { }
                };

                calm.Start();
            }
            catch
            {
            }
        }

        Config cfg = Store.Load();
        Lang.Use(cfg.Settings.Language);
        language = cfg.Settings.Language;
        pillOn = cfg.Settings.PillOn;
        soundOn = cfg.Settings.SwitchSound;
        pillSeconds = cfg.Settings.PillSeconds;
        // The UI opens unless the app was started hidden and the settings ask to start minimised.
        // A normal launch always shows the window.
        bool showUi = !startHidden || !cfg.Settings.StartMinimized;
        try
        {
            // Without a licence object nothing else can work, so a failure here shows the message
            // and ends the app before any server or window exists.
            licence = new Licence();
        }
        catch (Exception ex)
        {
            LogError(ex);
            System.Windows.MessageBox.Show(
                Lang.T("SoundManager kann nicht starten:\n", "SoundManager cannot start:\n") + ex.Message, "SoundManager");
            Shutdown();
            return;
        }

        // The API gets the current gate state before it starts, so the first client sees a valid
        // gate.
        api = new ApiServer { GateJson = licence.Json() };
        try
        {
            api.Start();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                Lang.T("SoundManager kann nicht starten:\n", "SoundManager cannot start:\n") + ex.Message, "SoundManager");
            Shutdown();
            return;
        }

        // Commands arrive on the server's threads; BeginInvoke moves them onto the UI thread,
        // where OnHostCommand expects to run.
        api.HostCommand += (cmd, msg) => Dispatcher.BeginInvoke(() => OnHostCommand(cmd, msg));

        // A guard outside the app's lifetime puts the devices back if the app dies without a chance to.
        if (!Store.Sandbox)
        {
            try
            {
                // Starts a second copy of this executable in guard mode with this process's id, so
                // it can watch for this process to end.
                var psi = new ProcessStartInfo(Environment.ProcessPath!, "--guard " + Environment.ProcessId)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                Process.Start(psi);
            }
            catch
            {
            }
        }

        // The microphone reads the listening device from whichever engine is current and gets null
        // while none runs. Its settings are saved only through a running engine.
        mic = new MicEngine(cfg.Settings.Mic) { HearDevice = () => engine?.HearId };
        // The second Broadcast argument is false for state changes and true for the frequent level
        // updates.
        mic.Changed += json => api.Broadcast(json, false);
        mic.Levels += json => api.Broadcast(json, true);
        mic.Save += set => engine?.Mutate(c => c.Settings.Mic = set);
        mic.MuteChanged += muted => Dispatcher.BeginInvoke(() =>
        {
            if (pillOn)
            {
                pill.Announce(muted ? Lang.T("Mikrofon stumm", "Microphone muted") : Lang.T("Mikrofon an", "Microphone on"), 1.2, Lang.T("Mikrofon", "Microphone"));
            }
        });

        api.ExtraState = () => mic.StateJson();

        hotkeys = new Hotkeys();
        // Media volume keys stay off until an engine state enables them through ownVolumeOsd.
        volumeKeys = new VolumeKeys
        {
            Enabled = false,
            // 1 up, -1 down, 0 mute.
            Pressed = dir => engine?.NudgeGlobal(dir, dir == 0)
        };

        pill = new PillWindow();
        // All windows use the API's port and token, since they talk to the app through it.
        main = new MainWindow(api.Port, api.Token);
        overlay = new PopupWindow("overlay.html", api.Port, api.Token, 470, 560, false);
        tray = new PopupWindow("tray.html", api.Port, api.Token, 300, 420, true);
        icon = new NotifyIcon { Text = "SoundManager", Visible = true };
        try
        {
            using Stream s = typeof(App).Assembly.GetManifestResourceStream("app.ico")!;
            // The embedded icon is loaded at the system's small icon size; if that fails, the
            // stock application icon is used.
            icon.Icon = new System.Drawing.Icon(s, SystemInformation.SmallIconSize);
        }
        catch
        {
            icon.Icon = System.Drawing.SystemIcons.Application;
        }

        // Without a running engine the pop-up has nothing to control, so a click opens the main
        // window instead.
        icon.MouseUp += (_, a) =>
        {
            // A single click from the tray opens the small pop-up with the everyday controls.
            if (engine != null)
            {
                tray.Toggle();
            }
            else
            {
                main.Reveal();
            }
        };

        icon.MouseDoubleClick += (_, _) => main.Reveal();

        if (showUi)
        {
            main.Reveal();
        }

        // The handler is attached before Start, so the first state change also reaches OnGate on
        // the UI thread.
        licence.Changed += () => Dispatcher.BeginInvoke(OnGate);
        licence.Start();

        // Load the two small pop-up pages in the background from the start, so they open quickly.
        Dispatcher.BeginInvoke(new Action(async () =>
        {
            // Runs at ApplicationIdle priority after startup, one pop-up after the other.
            await overlay.Prewarm();
            await tray.Prewarm();
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>Starts or stops the audio engine to follow the license state.</summary>
    void OnGate()
    {
        // After Quit has begun, a late licence event must not restart the engine that was just
        // disposed.
        if (quitting)
        {
            return;
        }

        // Only Ok runs the engine. Offline, blocked and starting all stop it, and repeated events
        // with the same state change nothing.
        bool ok = licence.State == GateState.Ok;
        if (ok && engine == null)
        {
            StartEngine();
        }
        else if (!ok && engine != null)
        {
            StopEngine();
        }

        api.GateJson = licence.Json();
        api.Broadcast(api.GateJson, false);
        OnGateText();
        // A blocked licence always brings the main window forward, even when the app was started
        // hidden.
        if (licence.State == GateState.Blocked)
        {
            main.Reveal();
        }
    }

    /// <summary>The license state in words, for the tray tooltip.</summary>
    void OnGateText()
    {
        // Ok shows just the name. Otherwise a suffix is added: blocked, offline, or the starting
        // text for any other state.
        string text = licence.State == GateState.Ok
            ? "SoundManager"
            : "SoundManager · " + (licence.State == GateState.Blocked ? Lang.T("gesperrt", "blocked")
              : licence.State == GateState.Offline ? Lang.T("keine Verbindung", "no connection") : Lang.T("startet", "starting"));
        try
        {
            // Setting the tooltip can fail, for instance on an icon already disposed by Quit. That
            // failure is ignored.
            icon.Text = text;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Downloads the offered update, checks it against the expected checksum and only then starts it
    /// and quits. A wrong file is deleted again.
    /// </summary>
    async void StartUpdate()
    {
        UpdateInfo info = licence.Update;
        // No offer or a download already running ends here; the updating flag prevents two
        // parallel downloads.
        if (info == null || updating)
        {
            return;
        }

        if (Store.Sandbox)
        {
            api.BroadcastEvent(new { type = "update", phase = "error", message = Lang.T("In der Sandbox wird nicht aktualisiert.", "The sandbox does not update itself.") });
            return;
        }

        updating = true;
        // The file name includes the offered version, so each version gets its own temp file, and
        // a retry of the same version writes over it.
        string file = Path.Combine(Path.GetTempPath(), "SoundManager-Update-" + info.Version + ".exe");
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
            using (HttpResponseMessage res = await http.GetAsync(licence.Server + info.Url, HttpCompletionOption.ResponseHeadersRead))
            {
                res.EnsureSuccessStatusCode();
                // When the server sends no length, the size from the offer is used for progress.
                long total = res.Content.Headers.ContentLength ?? info.Size;
                long done = 0, told = 0;
                await using Stream from = await res.Content.ReadAsStreamAsync();
                await using FileStream to = File.Create(file);
                byte[] buf = new byte[128 * 1024];
                int n;
                while ((n = await from.ReadAsync(buf)) > 0)
                {
                    await to.WriteAsync(buf.AsMemory(0, n));
                    done += n;
                    // Progress is reported roughly every half percent. With a 20 MB file,
                    // total/200 is about 105 KB, so almost every 128 KB read reports. With a total
                    // of 0, every read reports and progress stays 0.
                    if (done - told > total / 200)
                    {
                        told = done;
                        api.BroadcastEvent(new { type = "update", phase = "download", progress = total > 0 ? Math.Min(1.0, done / (double)total) : 0 });
                    }
                }
            }

            api.BroadcastEvent(new { type = "update", phase = "verify", progress = 1.0 });
            string hash;
            await using (FileStream f = File.OpenRead(file))
            {
                // The SHA-256 is formatted as lowercase hex and compared ignoring case with the
                // expected value. On a mismatch the file is removed and the error carries its own
                // message.
                hash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(f)).ToLowerInvariant();
            }

            if (!string.Equals(hash, info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(file); } catch { }
                throw new InvalidOperationException(Lang.T("Die geladene Datei ist nicht die echte.", "The downloaded file is not the genuine one."));
            }

            api.BroadcastEvent(new { type = "update", phase = "install", progress = 1.0 });
            // Gives the interface a moment to show the install phase before the installer starts
            // and this app quits.
            await Task.Delay(700);
            var psi = new ProcessStartInfo(file, "--update") { UseShellExecute = false };
            Process.Start(psi);
            Quit();
        }
        catch (Exception ex)
        {
            // Clearing the flag lets the user retry. Only the checksum error keeps its message;
            // every other failure gets the generic download text.
            updating = false;
            LogError(ex);
            api.BroadcastEvent(new
            {
                type = "update",
                phase = "error",
                message = ex is InvalidOperationException
                    ? ex.Message
                    : Lang.T("Der Download hat nicht geklappt. Versuch es gleich noch einmal.", "The download did not work. Try again in a moment.")
            });
        }
    }

    /// <summary>Creates the audio engine, wires its events to the window's thread and starts it.</summary>
    void StartEngine()
    {
        // Each engine starts from a fresh load of the stored config, not from the copy read at
        // startup.
        var e = new AudioEngine(Store.Load());
        e.Log += m => LogLine(m);
        e.StateChanged += json => Dispatcher.BeginInvoke(() =>
        {
            // An event queued by an engine that has since been stopped or replaced is dropped
            // here.
            if (ReferenceEquals(engine, e))
            {
                OnState(json);
            }
        });

        e.ProfileSwitched += (name, source) => Dispatcher.BeginInvoke(() =>
        {
            if (ReferenceEquals(engine, e))
            {
                OnProfileSwitched(name, source);
            }
        });

        e.GlobalVolumeChanged += (dev, vol, mute) => Dispatcher.BeginInvoke(() =>
        {
            if (ReferenceEquals(engine, e))
            {
                pill.ShowVolume(dev, vol, mute);
            }
        });

        engine = e;
        // Forces the first state of the new engine to re-register shortcuts and re-apply
        // autostart, because StopEngine cleared them.
        hotkeySignature = null;
        api.Attach(e);
        e.Start();
        // The microphone resumes only after the engine has started.
        mic.Resume();
    }

    /// <summary>Stops the audio engine, the microphone and the shortcuts, and hides the pop-up windows.</summary>
    void StopEngine()
    {
        AudioEngine old = engine;
        // Clearing the field first makes pending dispatcher callbacks from this engine, and every
        // engine?. call, see no engine before it is disposed.
        engine = null;
        api.Attach(null);
        try
        {
            // Each step has its own try, so one failing part does not stop the others or the
            // disposal at the end.
            mic.Stop();
        }
        catch
        {
        }

        try
        {
            volumeKeys.Enabled = false;
            hotkeys.Clear();
        }
        catch
        {
        }

        if (overlay.IsVisible)
        {
            overlay.Hide();
        }

        if (tray.IsVisible)
        {
            tray.Hide();
        }

        try
        {
            old.Dispose();
        }
        catch (Exception ex)
        {
            LogError(ex);
        }
    }

    /// <summary>Applies the engine's new state: pill and sound settings, language, autostart and the global shortcuts.</summary>
    void OnState(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            JsonElement s = root.GetProperty("settings");
            // These three settings are required. A missing one throws, is logged, and skips the
            // rest of this state.
            pillOn = s.GetProperty("pillOn").GetBoolean();
            soundOn = s.GetProperty("switchSound").GetBoolean();
            pillSeconds = s.GetProperty("pillSeconds").GetDouble();
            if (volumeKeys != null && s.TryGetProperty("ownVolumeOsd", out JsonElement ov))
            {
                volumeKeys.Enabled = ov.GetBoolean();
            }

            // A language change also re-sends the gate JSON and tooltip, since both carry text in
            // the chosen language.
            string lang = s.TryGetProperty("language", out JsonElement ln) ? ln.GetString() : "auto";
            if (lang != language)
            {
                language = lang;
                Lang.Use(lang);
                api.GateJson = licence.Json();
                api.Broadcast(api.GateJson, false);
                OnGateText();
            }

            bool auto = s.GetProperty("autostart").GetBoolean();
            // Autostart is written on a worker thread when the setting changes, and once after
            // each engine start while the signature is still null.
            if (auto != autostart || hotkeySignature == null)
            {
                autostart = auto;
                string exe = Environment.ProcessPath!;
                _ = Task.Run(() => Autostart.Set(auto, exe));
            }

            // The global shortcuts. A combination that is already taken is left out and reported;
            // the rest keep working.
            string ovHotkey = s.TryGetProperty("overlayHotkey", out var oh) ? oh.GetString() : null;
            var profHotkeys = root.GetProperty("profiles").EnumerateArray()
                .Select(p => (id: p.GetProperty("id").GetString(), hk: p.TryGetProperty("hotkey", out var h) ? h.GetString() : null))
                .ToList();
            string muteHotkey = s.TryGetProperty("mic", out var micEl) && micEl.TryGetProperty("muteHotkey", out var mh) ? mh.GetString() : null;
            // Joins all shortcut strings into one key, for example "ctrl+o|ctrl+m|a=ctrl+1|b=".
            // Any change in a profile's id or shortcut changes the key and triggers a full
            // re-registration.
            string sig = ovHotkey + "|" + muteHotkey + "|" + string.Join("|", profHotkeys.Select(p => p.id + "=" + p.hk));
            if (sig == hotkeySignature)
            {
                return;
            }

            hotkeySignature = sig;
            hotkeys.Clear();
            var failed = new List<string>();
            // The overlay shortcut opens the main window instead when no engine runs.
            if (!string.IsNullOrEmpty(ovHotkey) && !hotkeys.Add(ovHotkey, () => { if (engine != null) overlay.Toggle(); else main.Reveal(); }))
            {
                failed.Add(ovHotkey);
            }

            if (!string.IsNullOrEmpty(muteHotkey) && !hotkeys.Add(muteHotkey, () => mic.ToggleMute()))
            {
                failed.Add(muteHotkey);
            }

            foreach ((string id, string hk) in profHotkeys.Where(p => !string.IsNullOrEmpty(p.hk)))
            {
                // Each profile shortcut captures its own id and activates that profile with
                // "hotkey" as the source.
                if (!hotkeys.Add(hk, () => engine?.ActivateProfile(id, "hotkey")))
                {
                    failed.Add(hk);
                }
            }

            // Sent after every re-registration, with an empty list when every shortcut worked.
            api.BroadcastEvent(new { type = "hotkeys", failed });
        }
        catch (Exception ex)
        {
            LogError(ex);
        }
    }

    /// <summary>
    /// A profile has just started: a chime and a pill with the name, so switching on its own is always noticed.
    /// </summary>
    void OnProfileSwitched(string name, string source)
    {
        if (soundOn)
        {
            engine?.PlaySound(Chime.Wav);
        }

        // Switches made from the main window get no pill, since the user is already looking there.
        // The chime still plays.
        if (pillOn && source != "main")
        {
            pill.Announce(name, pillSeconds);
        }

        api.BroadcastEvent(new { type = "profileSwitched", name, source });
    }

    /// <summary>A command from the interface, always on the window's own thread.</summary>
    void OnHostCommand(string cmd, JsonElement m)
    {
        // These four commands work in every gate state. Every later command needs a running
        // engine.
        switch (cmd)
        {
            case "window.show":
                main.Reveal();
                return;
            case "app.quit":
                Quit();
                return;
            case "gate.retry":
                licence.Retry();
                return;
            case "update.start":
                StartUpdate();
                return;
        }

        if (engine == null)
        {
            return;
        }

        // Any command starting with "mic." goes to the microphone on a pool thread; its errors are
        // logged only.
        if (cmd.StartsWith("mic."))
        {
            // Microphone commands run off the window's thread.
            _ = Task.Run(() =>
            {
                try
                {
                    mic.Command(cmd, m);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
            });
            return;
        }

        switch (cmd)
        {
            case "overlay.toggle":
                overlay.Toggle();
                return;
            case "tray.toggle":
                tray.Toggle();
                return;
            case "pill.test":
                // Shows the active profile's name, or the generic profile text when it has none,
                // using the current pill duration.
                pill.Announce(engine.Query(c => c.Active.Name) ?? Lang.T("Profil", "Profile"), pillSeconds);
                if (soundOn)
                {
                    engine.PlaySound(Chime.Wav);
                }

                return;
            case "profile.export":
            {
                // An unknown or missing id falls back to the active profile, for both the content
                // and the suggested file name.
                string id = m.TryGetProperty("id", out var idN) ? idN.GetString() : null;
                string json = engine.Query(c => JsonSerializer.Serialize(
                    c.Profiles.FirstOrDefault(x => x.Id == id) ?? c.Active, Store.Json));
                string name = engine.Query(c => (c.Profiles.FirstOrDefault(x => x.Id == id) ?? c.Active).Name);
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = Lang.T("SoundManager-Profil", "SoundManager profile") + " (*.smprofile)|*.smprofile",
                    FileName = name + ".smprofile"
                };

                // The dialog is owned by the main window only while it is visible.
                if (dlg.ShowDialog(main.IsVisible ? main : null) == true)
                {
                    File.WriteAllText(dlg.FileName, json);
                }

                return;
            }
            case "profile.import":
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = Lang.T("SoundManager-Profil (*.smprofile)|*.smprofile|Alle Dateien|*.*", "SoundManager profile (*.smprofile)|*.smprofile|All files|*.*")
                };

                if (dlg.ShowDialog(main.IsVisible ? main : null) != true)
                {
                    return;
                }

                try
                {
                    Profile p = JsonSerializer.Deserialize<Profile>(File.ReadAllText(dlg.FileName), Store.Json);
                    if (p == null)
                    {
                        return;
                    }

                    // A new 8-character id taken from a GUID keeps the import from clashing with
                    // existing profiles. The shortcut is dropped because it could clash with
                    // shortcuts already registered.
                    p.Id = Guid.NewGuid().ToString("N")[..8];
                    p.Hotkey = null;
                    // Rebuilds the app rules as a case-insensitive dictionary and gives each rule
                    // empty routes and a 10-band equalizer when the file lacks valid ones.
                    p.Apps = new Dictionary<string, AppRule>(p.Apps ?? new Dictionary<string, AppRule>(), StringComparer.OrdinalIgnoreCase);
                    foreach (AppRule r in p.Apps.Values)
                    {
                        r.Routes ??= [];
                        if (r.Eq == null || r.Eq.Length != 10)
                        {
                            r.Eq = new float[10];
                        }
                    }

                    engine.Mutate(c => c.Profiles.Add(p));
                }
                catch (Exception ex)
                {
                    // Unreadable files, bad JSON and errors from the engine change all end in this
                    // message; a file that deserialises to null just returns.
                    System.Windows.MessageBox.Show(Lang.T("Diese Datei ist kein gültiges Profil.\n", "This file is not a valid profile.\n") + ex.Message, "SoundManager");
                }

                return;
            }
        }
    }

    /// <summary>Shuts everything down in the right order and ends the app.</summary>
    void Quit()
    {
        if (quitting)
        {
            return;
        }

        // Raised first, so OnGate, the show listener and a second Quit call stop at their checks.
        // Each part is disposed in its own try, so one failure does not block the rest.
        quitting = true;
        try
        {
            icon.Visible = false;
            icon.Dispose();
        }
        catch
        {
        }

        try
        {
            hotkeys.Dispose();
        }
        catch
        {
        }

        try
        {
            volumeKeys.Dispose();
        }
        catch
        {
        }

        try
        {
            licence.Dispose();
        }
        catch
        {
        }

        try
        {
            mic.Dispose();
        }
        catch
        {
        }

        try
        {
            engine?.Dispose();
        }
        catch
        {
        }

        try
        {
            api.Dispose();
        }
        catch
        {
        }

        main.Quitting = true;
        // Wakes the show-listener thread, which sees quitting and ends.
        showSignal.Set();
        Shutdown();
    }

    static void LogLine(string text)
    {
        try
        {
            // A single log file, started afresh once it grows past 512 KB.
            Directory.CreateDirectory(Store.Dir);
            string file = Path.Combine(Store.Dir, "soundmanager.log");
            // Once the file is over 524,288 bytes it is deleted and the next line starts a new
            // file.
            if (File.Exists(file) && new FileInfo(file).Length > 512 * 1024)
            {
                File.Delete(file);
            }

            File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text + Environment.NewLine);
        }
        catch
        {
            // The log never breaks the app.
        }
    }

    static void LogError(Exception ex)
    {
        // A null exception, possible when the crash object is not an Exception, writes nothing.
        if (ex != null)
        {
            LogLine("ERROR " + ex);
        }
    }
}
