using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using SoundManager.Core;

namespace SoundManager.Audio;

/// <summary>
/// Owns the sessions, the virtual sink, the captures and the output streams. While a virtual
/// sink is up its driver is the default device, because that is the only thing apps follow
/// reliably; the device you actually listen on is the routes' endpoints, and the sink is
/// muted while our own streams drive those endpoints.
/// </summary>
public sealed class AudioEngine : IMMNotificationClient, IDisposable
{
    /// <summary>
    /// Key for the system sounds session and for pid 0. It never gets a rule.
    /// </summary>
    public const string SystemKey = "@system";

    private static readonly string RestoreFile = Path.Combine(Store.Dir, "restore.txt");

    /// Leftovers from a crash: unmute the sink, put back the device, forget the file.
    public static void RestoreFromFile() { try
    {
        if (!File.Exists(RestoreFile)) return;
        var lines = File.ReadAllText(RestoreFile).Split('\n');
        if (lines.Length > 1) Unmute(lines[1].Trim());
        string id = lines[0].Trim();
        if (id.Length > 0) AppRouting.SetDefaultDevice(id);
        File.Delete(RestoreFile);
    } catch { } }

    private readonly BlockingCollection<Action> queue = new();
    private readonly Config cfg;
    private readonly Thread thread;
    private readonly int ownPid = Environment.ProcessId;
    private volatile bool stopping;
    private volatile bool dirty = true;
    private volatile bool devicesDirty = true;

    private MMDeviceEnumerator? en;
    private Dictionary<string, MMDevice> devices = new();
    private readonly Dictionary<string, string> names = new();
    private readonly HashSet<string> watched = new();
    private string? defaultId;

    private List<Sess> sessions = new();
    private readonly Dictionary<int, string> pidKey = new();
    private readonly ConcurrentDictionary<string, AppMeta> meta = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>pid -> device id that was last asked for, so a session is only moved
    /// again when its target changes.</summary>
    private readonly Dictionary<int, string?> applied = new();
    private readonly Dictionary<int, AppPipeline> pipelines = new();
    private readonly Dictionary<int, Dictionary<string, RouteBuffer>> pipeRoutes = new();
    private readonly Dictionary<int, string> pipeKey = new();
    private readonly Dictionary<string, DeviceOutput> outputs = new();
    private readonly Dictionary<string, string> modes = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<int> volumeApplied = new();
    private readonly HashSet<int> kicked = new();
    private readonly Dictionary<int, long> kickedAt = new();
    /// <summary>The volume each ducked app had before ducking started, so it can come
    /// back and is shown instead of the ducked level.</summary>
    private readonly Dictionary<string, float> duckBase = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The device to hand the default back to; also read by
    /// <see cref="EmergencyRestore"/> from any thread.</summary>
    private static volatile string? restoreId;
    private readonly List<IDisposable> sounds = new();
    private Dictionary<int, int> parents = new();
    private string parentsFor = "";
    private readonly Dictionary<string, bool> prevTime = new();

    private readonly Stopwatch clock = Stopwatch.StartNew();
    private long voiceUntil, softAt, saveAt;
    private string? lastStateJson;

    public event Action<string>? StateChanged, LevelsChanged;
    public event Action<string, string>? ProfileSwitched;
    public event Action<string>? Log;
    /// <summary>A hardware key moved the master (name, level 0..1, muted), for its OSD.</summary>
    public event Action<string, float, bool>? GlobalVolumeChanged;
    public volatile string? HearId;
    /// <summary>When false, nothing is written to disk.</summary>
    public bool Persist = true;

    public AudioEngine(Config config)
    {
        cfg = config;
        thread = new Thread(Loop) { IsBackground = true, Name = "audio-engine" };
        thread.SetApartmentState(ApartmentState.MTA);
    }

    public void Start() => thread.Start();
    public string? StateJson => lastStateJson;
    /// <summary>
    /// Once stopping is set, new actions are dropped without notice.
    /// </summary>
    public void Post(Action a) { if (!stopping) queue.Add(a); }

    /// Change the config and save it, coalesced so a slider drag writes once.
    public void Mutate(Action<Config> change) => Post(() => { change(cfg); saveAt = clock.ElapsedMilliseconds + 400; dirty = true; });

    public T Query<T>(Func<Config, T> read)
    {
        // On the engine thread the read runs inline; posting it would wait on itself.
        if (Thread.CurrentThread == thread) return read(cfg);
        var done = new ManualResetEventSlim();
        T result = default!;
        Post(() => { try { result = read(cfg); } finally { done.Set(); } });
        // After 2 s without an answer, default(T) is returned.
        done.Wait(2000);
        return result;
    }

    /// <summary>
    /// meta is concurrent, so this can be called from any thread.
    /// </summary>
    public byte[]? GetIcon(string key) => meta.TryGetValue(key ?? "", out var m) ? m.Icon : null;

    /// Underruns and jumps per captured app, summed over its routes.
    public string GlitchReport() => Query(c => string.Join(", ", pipeRoutes.Select(kv =>
        (pipeKey.TryGetValue(kv.Key, out var k) ? k : "?")
        + " underruns " + kv.Value.Values.Sum(r => r.Underruns)
        + " jumps " + kv.Value.Values.Sum(r => r.Jumps))));

    // ------------------------------------------------------------- loop

    private void Loop()
    {
        try { en = new MMDeviceEnumerator(); en.RegisterEndpointNotificationCallback(this); }
        catch (Exception ex) { Log?.Invoke("enumerator: " + ex.Message); }

        long lastFull = -5000, lastMeter = 0;
        while (!stopping)
        {
            try
            {
                // Commands first, then one refresh for whatever piled up behind them.
                if (queue.TryTake(out var a, 20)) { a(); while (queue.TryTake(out a)) a(); }

                long now = clock.ElapsedMilliseconds;
                // softAt is a single deferred refresh about 90 ms after a slider or key change, so
                // a drag triggers one refresh instead of one per step.
                if (softAt != 0 && now >= softAt) { softAt = 0; dirty = true; }
                // A full refresh runs at least every 700 ms even when no event marks anything
                // dirty.
                if (dirty || now - lastFull > 700)
                {
                    dirty = false;
                    Refresh();
                    lastFull = clock.ElapsedMilliseconds;
                    if (lastFull - now > 400) Log?.Invoke("slow refresh: " + (lastFull - now) + " ms");
                }
                if (now - lastMeter >= 45) { Levels(); lastMeter = now; }
                // Each Mutate moves saveAt forward, so a burst of changes is written once after it
                // stops.
                if (saveAt != 0 && now >= saveAt) { saveAt = 0; if (Persist) Store.Save(cfg); }
            }
            catch (Exception ex) { Log?.Invoke("loop: " + ex); Thread.Sleep(200); }
        }
        Shutdown();
    }

    // --------------------------------------------------------- refresh

    private void Refresh()
    {
        if (en is null) return;

        if (devicesDirty || devices.Count == 0)
        {
            devicesDirty = false;
            // Known devices are kept, so they keep their notification hook.
            var fresh = new Dictionary<string, MMDevice>();
            foreach (var d in en.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                // Known devices keep their existing object, and with it the session hook added
                // below.
                fresh[d.ID] = devices.TryGetValue(d.ID, out var old) ? old : d;
                if (!names.ContainsKey(d.ID)) try { names[d.ID] = d.FriendlyName ?? "Ausgabegerät"; } catch { names[d.ID] = "Ausgabegerät"; }
                // watched makes sure each device id gets the session hook only once; a reset
                // device is removed from it, so it is hooked again.
                if (watched.Add(d.ID))
                    try { fresh[d.ID].AudioSessionManager.OnSessionCreated += (_, _) => dirty = true; } catch { }
            }
            devices = fresh;
        }

        try { defaultId = en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).ID; }
        catch { defaultId = null; }

        // Sessions on every device, not just the default.
        var live = new List<Sess>();
        foreach (var dev in devices.Values)
        {
            try
            {
                var mgr = dev.AudioSessionManager;
                mgr.RefreshSessions();
                var cols = mgr.Sessions;
                for (int i = 0; i < cols.Count; i++)
                {
                    var c = cols[i];
                    if (c.State == AudioSessionState.AudioSessionStateExpired) continue;
                    int pid = (int)c.GetProcessID;
                    // Our own output streams are sessions too; leaving them out keeps them from
                    // being listed or routed.
                    if (pid == ownPid) continue;
                    string? key = c.IsSystemSoundsSession || pid == 0 ? SystemKey : KeyOf(pid);
                    if (key is null) continue;
                    live.Add(new Sess
                    {
                        Ctl = c, Pid = pid, Key = key, DeviceId = dev.ID,
                        Playing = c.State == AudioSessionState.AudioSessionStateActive,
                    });
                }
            }
            catch { devicesDirty = true; }
        }
        sessions = live;
        var livePids = new HashSet<int>(live.Select(s => s.Pid));
        // Keys are forgotten with their pid, so a reused pid is looked up again.
        foreach (int p in pidKey.Keys.Where(p => !livePids.Contains(p)).ToList()) pidKey.Remove(p);
        volumeApplied.RemoveWhere(p => !livePids.Contains(p));

        // Order matters: ManageDefault sets sinkId and globalId, automations may switch the active
        // profile, Reconcile uses both and fills modes, and PublishState reports the result.
        ManageDefault();
        RunAutomations();
        Reconcile();
        PublishState();
    }

    private string? KeyOf(int pid)
    {
        if (pidKey.TryGetValue(pid, out var k)) return k;
        string? path = ProcessInfo.PathOf(pid);
        string key;
        // The key is the lower-case exe file name, so all processes of one program share one key
        // and one rule. If the process has ended, null is returned and its session is skipped.
        if (path is not null) key = Path.GetFileName(path).ToLowerInvariant();
        else
        {
            try { key = Process.GetProcessById(pid).ProcessName.ToLowerInvariant() + ".exe"; }
            catch { return null; }
        }
        pidKey[pid] = key;
        if (!meta.ContainsKey(key)) meta[key] = ReadMeta(key, path);
        return key;
    }

    private static AppMeta ReadMeta(string key, string? path)
    {
        var m = new AppMeta { Name = Path.GetFileNameWithoutExtension(key) };
        // For example, "chrome.exe" becomes "Chrome". A file description or product name replaces
        // this only if it is at most 40 characters long.
        if (m.Name.Length > 0) m.Name = char.ToUpperInvariant(m.Name[0]) + m.Name[1..];
        if (path is null) return m;

        try
        {
            var vi = FileVersionInfo.GetVersionInfo(path);
            string? best = !string.IsNullOrWhiteSpace(vi.FileDescription) ? vi.FileDescription
                         : !string.IsNullOrWhiteSpace(vi.ProductName) ? vi.ProductName : null;
            if (best is not null && best.Length <= 40) m.Name = best.Trim();
        }
        catch { }

        try
        {
            using var ico = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (ico is not null)
            {
                using var bmp = ico.ToBitmap();
                using var ms = new MemoryStream();
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                m.Icon = ms.ToArray();
            }
        } catch { }
        return m;
    }

    /// Pick a symbol from the device's name.
    private static string KindOf(string name)
    {
        var n = (name ?? "").ToLowerInvariant();
        // The first match wins, so a name that mentions both headphones and HDMI counts as
        // headphones.
        if (n.Contains("kopfh") || n.Contains("headphone") || n.Contains("headset") || n.Contains("airpods") || n.Contains("buds") || n.Contains("arctis")) return "headphones";
        if (n.Contains("nvidia") || n.Contains("hdmi") || n.Contains("displayport") || n.Contains("monitor") || n.Contains("amd high definition")) return "monitor";
        if (n.Contains("digital") || n.Contains("s/pdif") || n.Contains("spdif")) return "digital";
        if (n.Contains("virtual") || n.Contains("cable") || n.Contains("voicemeeter")) return "virtual";
        return "speaker";
    }

    private string NameOf(string? id) => id is not null && names.TryGetValue(id, out var n) ? n : "";

    // -------------------------------------------------- default management

    /// True for a known device that is not the sink, i.e. one that can be listened on.
    private bool Usable(string? id) => id is not null && id != sinkId && devices.ContainsKey(id);

    /// The sink, if one is up and there is another output to listen on; otherwise
    /// the sink is paused.
    private string? ResolveSink()
    {
        string? id = PickSink();
        // With the sink as the only active output there is nowhere to listen. For example, if the
        // devices are just {sink}, the sink is paused and treated as absent.
        sinkPaused = id is not null && !devices.Keys.Any(k => k != id);
        if (sinkPaused) return null;
        return id;
    }

    private string? PickSink()
    {
        string? want = cfg.Settings.SinkDeviceId;
        // A configured id that is not plugged in falls through to detection by name.
        if (!string.IsNullOrEmpty(want) && devices.ContainsKey(want)) return want;
        // null means detect by name, "" means never use a sink.
        if (want == "") return null; // explicitly off
        foreach (var d in devices.Values)
        {
            var n = NameOf(d.ID);
            if (n.Contains("Virtual Audio Driver", StringComparison.OrdinalIgnoreCase)
             || n.Contains("CABLE Input", StringComparison.OrdinalIgnoreCase)
             || n.Contains("SoundManager", StringComparison.OrdinalIgnoreCase))
                return d.ID;
        }
        return null;
    }

    private string? sinkId;
    private string? globalId; // the output we hear on, to show it and to unmute it
    private string? realDefault;
    private bool sinkOwned, sinkPaused;

    private void ManageDefault()
    {
        string? previous = sinkId;
        sinkId = ResolveSink();

        if (sinkId is null)
        {
            if (sinkOwned)
            {
                // The driver went away while it was the default; hand back to the last
                // real device so we are never left with a dead default, then forget.
                string? back = Usable(globalId) ? globalId : realDefault;
                if (back is not null && devices.ContainsKey(back))
                    try { AppRouting.SetDefaultDevice(back); defaultId = back; } catch { }
                sinkOwned = false;
                SetRestore(null);
            }
            ReleaseSink();
            mirrorFor = null;
            globalId = defaultId;
            return;
        }

        // The driver is up and is the default while we own this.
        if (defaultId != sinkId)
        {
            if (Usable(defaultId))
            {
                // We already held the default and the default moved to a real device, so that
                // device becomes the profile's listening device. Any other move is only recorded
                // as the real default before the sink takes over again.
                if (sinkOwned && previous == sinkId) { cfg.Active.GlobalDeviceId = defaultId; cfg.Active.GlobalDeviceName = NameOf(defaultId); saveAt = clock.ElapsedMilliseconds + 400; } // Windows took it, and that counts
                else realDefault = defaultId;
            }
            try { AppRouting.SetDefaultDevice(sinkId); defaultId = sinkId; sinkOwned = true; }
            catch (Exception ex) { Log?.Invoke("could not take the default device: " + ex.Message); }
        }
        else sinkOwned = true;

        // Where the audio is listened: the profile's own pick, else the last real
        // default, else the restore note, else the fallback list, else the first
        // usable device, headphones before speakers.
        string? g = cfg.Active.GlobalDeviceId;
        // Order of choice: the profile's device, then the real default, then the restore note,
        // then the first usable Fallback entry, then any usable device, headphones first, then
        // speakers, then the rest.
        if (!Usable(g)) g = Usable(realDefault) ? realDefault : null;
        if (g is null && Usable(restoreId)) g = restoreId;
        g ??= cfg.Settings.Fallback.FirstOrDefault(Usable);
        g ??= devices.Keys
            .Where(Usable)
            .OrderBy(k => KindOf(NameOf(k)) == "headphones" ? 0 : KindOf(NameOf(k)) == "speaker" ? 1 : 2)
            .FirstOrDefault();
        globalId = g;
        // The device listened on is written down, so a crash while we own the
        // default still leaves something to restore.
        if (sinkOwned && g is not null && g != restoreId) SetRestore(g);
    }

    private void SetRestore(string? id) { restoreId = id; WriteRestore(); }

    /// One file, the device to hand back and the sink we muted, so the next start can
    /// put both back after a crash. Nothing is written when Persist is off.
    /// Removed as soon as both are null, so a clean exit leaves nothing behind.
    private void WriteRestore()
    {
        if (!Persist) return;
        try
        {
            // Both values are written to the one file, so clearing only one of them must keep the
            // file.
            if (restoreId is null && mutedSink is null) File.Delete(RestoreFile);
            else { Directory.CreateDirectory(Store.Dir); File.WriteAllText(RestoreFile, restoreId + "\n" + mutedSink); }
        } catch { }
    }

    private static volatile string? mutedSink;

    /// Mute the driver while our own streams drive the endpoints; everything that still
    /// lands on it would play on top of what we are already doing. The state is
    /// remembered, so a crash can not leave it muted, and it is released the moment we
    /// give up.
    private void MuteSink(MMDevice sink)
    {
        // Another sink muted earlier is unmuted first, so two endpoints are never left muted by
        // us.
        if (mutedSink is not null && mutedSink != sink.ID) ReleaseSink();
        try { if (!sink.AudioEndpointVolume.Mute) sink.AudioEndpointVolume.Mute = true; } catch { return; }
        // The file is written only when the muted sink changes, not on every tick.
        if (mutedSink == sink.ID) return;
        mutedSink = sink.ID;
        WriteRestore();
    }

    private void ReleaseSink()
    {
        if (mutedSink is null) return;
        // The muted device may already be gone from devices, so it is looked up through the
        // enumerator.
        try { (devices.TryGetValue(mutedSink, out var m) ? m : en!.GetDevice(mutedSink)).AudioEndpointVolume.Mute = false; }
        catch { }
        mutedSink = null;
        WriteRestore();
    }

    private static void Unmute(string? id)
    {
        if (string.IsNullOrEmpty(id)) return;
        try { using var e = new MMDeviceEnumerator(); e.GetDevice(id).AudioEndpointVolume.Mute = false; }
        catch { }
    }

    /// Routes for an app, minus the ones that do not exist right now, falling back
    /// to the first satisfiable entry of the defaults and the global output.
    private List<Route> ResolveRoutes(AppRule? rule)
    {
        var res = new List<Route>();
        if (rule is not null)
            foreach (var r in rule.Routes)
            {
                string? id = r.DeviceId;
                if (!Usable(id))
                    id = cfg.Settings.Fallback.FirstOrDefault(f => Usable(f) && res.All(x => x.DeviceId != f)) ?? globalId;
                if (id is not null && !res.Any(x => x.DeviceId == id))
                    res.Add(new Route { DeviceId = id, Gain = r.Gain, DelayMs = r.DelayMs });
            }
        return res;
    }

    private void Reconcile()
    {
        var p = cfg.Active;
        var wantedPipes = new HashSet<int>();
        var kick = new HashSet<string>();
        modes.Clear();
        bool owning = sinkId is not null && sinkOwned;

        // Pipelines go onto processes that play into the sink and nowhere else, and
        // only onto the topmost such process of a process chain.
        var candidates = new HashSet<int>();
        if (owning)
        {
            foreach (var grp in sessions.Where(s => s.Key != SystemKey && s.Key != "explorer.exe").GroupBy(s => s.Pid))
                if (grp.Any(s => s.DeviceId == sinkId) && !grp.Any(s => s.Playing && s.DeviceId != sinkId))
                    candidates.Add(grp.Key); // listening on the sink and silent anywhere else: a pipeline
            string cKey = string.Join(",", candidates.OrderBy(p => p));
            // The process tree is read again only when the candidate set changes, because taking
            // it is costly. Top then works on that snapshot.
            if (cKey != parentsFor) { parentsFor = cKey; parents = ProcessInfo.Parents(); }
        }
        // Walks at most 24 ancestors and stops at pid 0 or at a process that is its own parent, so
        // a cycle in the snapshot cannot hang the loop. Returns the highest ancestor that is also
        // a candidate, or the pid itself.
        int Top(int pid)
        {
            int best = pid, p = pid;
            for (int i = 0; i < 24 && parents.TryGetValue(p, out var up) && up > 0 && up != p; i++)
            {
                p = up;
                if (candidates.Contains(p)) best = p;
            }
            return best;
        }

        foreach (var g in sessions.Where(s => s.Key != SystemKey).GroupBy(s => s.Key))
        {
            p.Apps.TryGetValue(g.Key, out var rule);
            string pol = "global"; string directDev = "";
            var targets = ResolveRoutes(rule);

            if (!owning)
            {
                // Without the sink, a rule sends the app straight to its first target.
                if (rule is not null && (rule.Routes.Count > 0 || rule.NeedsProcessing))
                {
                    directDev = targets.Count > 0 ? targets[0].DeviceId! : "";
                    pol = rule.NeedsProcessing ? "limited" : directDev == "" ? "global" : "direct";
                }
            }
            else if (targets.Count == 0 && globalId is not null)
                targets.Add(new Route { DeviceId = globalId });

            foreach (int pid in g.Select(s => s.Pid).Distinct())
            {
                // Only move an app when its target changed.
                if (!applied.TryGetValue(pid, out var asked) || asked != directDev)
                { AppRouting.SetDevice(pid, directDev); applied[pid] = directDev; }
                // The rule's volume and mute are pushed once per pid. The set is pruned for ended
                // pids and cleared on a profile switch, so changes made in the Windows mixer are
                // not undone on every pass.
                if (rule is not null && volumeApplied.Add(pid)) ApplyVolume(g.Key, rule);
                if (!owning) continue;

                if (!candidates.Contains(pid))
                {
                    var st = g.FirstOrDefault(s => s.Pid == pid && s.Playing && s.DeviceId != sinkId);
                    if (st is not null)
                    {
                        // Playing somewhere other than the sink: reset that device once, and
                        // if the app is still there 5 s later, remember it as stuck.
                        pol = "direct";
                        bool forced = cfg.Settings.Stuck.Contains(g.Key, StringComparer.OrdinalIgnoreCase);
                        // The first time an app is seen playing off the sink, its device is reset
                        // and the time is noted. If it still plays there more than 5 s later, the
                        // app is added to Stuck for good and is never reset again.
                        if (!forced && kicked.Add(pid)) { kick.Add(st.DeviceId); kickedAt[pid] = clock.ElapsedMilliseconds; }
                        else if (!forced && kickedAt.TryGetValue(pid, out long t) && clock.ElapsedMilliseconds - t > 5000)
                        {
                            cfg.Settings.Stuck.Add(g.Key);
                            saveAt = clock.ElapsedMilliseconds + 400;
                            Log?.Invoke(g.Key + " stays on its device; leaving it alone from now on");
                        }
                    }
                    continue;
                }

                pol = "managed";
                // Only the topmost process of a chain gets a capture; more would echo.
                if (Top(pid) != pid) continue;
                wantedPipes.Add(pid);
                // A failed capture is replaced with a new one, and its route buffers start empty
                // as well.
                if (!pipelines.TryGetValue(pid, out var ap) || ap.Failed)
                {
                    if (ap is not null && ap.Failed) Log?.Invoke("capture " + g.Key + ": " + ap.Error);
                    ap?.Dispose();
                    ap = pipelines[pid] = new AppPipeline(pid);
                    pipeRoutes[pid] = new Dictionary<string, RouteBuffer>();
                }
                pipeKey[pid] = g.Key;
                if (rule is not null)
                    ap.Dsp.Configure(rule.EqOn, rule.Eq, rule.Preamp, rule.Balance, rule.Mono, rule.Night, rule.Level);
                else
                    ap.Dsp.Configure(false, null, 0, 0, false, false, false);

                var buffers = pipeRoutes[pid];
                // Buffers for devices that are no longer targeted are dropped. The others are kept
                // and only their gain and delay are updated, so a slider move does not restart a
                // route.
                foreach (string dead in buffers.Keys.Where(id => targets.All(t => t.DeviceId != id)).ToList())
                    buffers.Remove(dead);
                foreach (var t in targets)
                {
                    if (!buffers.TryGetValue(t.DeviceId!, out var rb))
                        rb = buffers[t.DeviceId!] = new RouteBuffer(t.DeviceId!);
                    rb.Gain = t.Gain;
                    rb.DelayMs = t.DelayMs;
                }
                ap.Routes = buffers.Values.ToArray();
            }
            modes[g.Key] = pol;
        }

        // Pipelines for processes that went away.
        foreach (int pid in pipelines.Keys.Where(p => !wantedPipes.Contains(p)).ToList())
        {
            pipelines[pid].Dispose(); pipelines.Remove(pid); pipeRoutes.Remove(pid); pipeKey.Remove(pid);
        }
        kicked.RemoveWhere(p => sessions.All(s => s.Pid != p));

        if (kick.Count > 0)
        {
            // Reset the devices apps are stuck on, drop their outputs and read the
            // devices again on the next pass.
            foreach (string id in kick)
            {
                Log?.Invoke("resetting " + NameOf(id) + " to move an app that did not follow the default device");
                try { AppRouting.KickDevice(id); } catch (Exception ex) { Log?.Invoke("reset failed: " + ex.Message); }
                if (outputs.TryGetValue(id, out var o)) { o.Dispose(); outputs.Remove(id); }
                devices.Remove(id); watched.Remove(id);
                devicesDirty = true; dirty = true;
            }
            // After a reset the rest of this pass is skipped, including output upkeep and the
            // pruning of applied. The dirty flags bring a full re-enumeration on the next loop
            // turn.
            return;
        }

        // Entries for pids with no session are forgotten, so a reused pid is moved again.
        foreach (int pid in applied.Keys.Where(p => sessions.All(s => s.Pid != p)).ToList()) applied.Remove(pid);

        // Output streams: one per device that anything routes to, in the shared mode.
        var byDevice = pipeRoutes.Values.SelectMany(d => d.Values).GroupBy(r => r.DeviceId)
            .ToDictionary(g => g.Key, g => g.ToList());
        // An output is closed when no route targets its device any more or when it reports itself
        // dead. A dead one that is still needed is opened afresh by the loop below in the same
        // pass.
        foreach (string dead in outputs.Keys.Where(d => !byDevice.ContainsKey(d) || outputs[d].Dead).ToList())
        { outputs[dead].Dispose(); outputs.Remove(dead); }
        foreach (var (id, routes) in byDevice)
        {
            if (!outputs.TryGetValue(id, out var o))
            {
                // A target that is not plugged in gets no output; its route buffers remain and are
                // served once the device is back.
                if (!devices.TryGetValue(id, out var dev)) continue;
                try { o = outputs[id] = new DeviceOutput(dev); }
                catch (Exception ex) { Log?.Invoke("output " + NameOf(id) + ": " + ex.Message); continue; }
            }
            o.SetRoutes(routes);
        }
    }

    private void ApplyVolume(string key, AppRule rule)
    {
        foreach (var s in sessions.Where(x => x.Key == key))
        {
            try
            {
                // The rule volume is scaled by the current duck level, so an apply during ducking
                // does not undo the duck.
                if (rule.Volume is float v) s.Ctl.SimpleAudioVolume.Volume = Math.Clamp(v * (rule.Duck ? duckCur : 1f), 0, 1);
                if (rule.Mute is bool m) s.Ctl.SimpleAudioVolume.Mute = m;
            }
            catch { }
        }
    }

    // -------------------------------------------------------- controls

    /// The active profile's rule for an app, created if missing; a given name is stored on it.
    private static AppRule RuleFor(Config c, string key, string? name)
    {
        var p = c.Active;
        if (!p.Apps.TryGetValue(key, out var r)) r = p.Apps[key] = new AppRule();
        if (name is not null) r.Name = name;
        return r;
    }

    /// Change a rule and save. Works for apps with no sessions too: a rule is stored by
    /// exe name, so "this app always goes to the speakers" can be written before it plays.
    public void EditApp(string key, Action<AppRule> edit)
    {
        if (string.IsNullOrEmpty(key) || key == SystemKey) return;
        Mutate(c =>
        {
            var r = RuleFor(c, key, meta.TryGetValue(key, out var m) ? m.Name : null);
            edit(r);
            foreach (var route in r.Routes) // keep a readable name next to each device
                if (route.DeviceName is null && devices.ContainsKey(route.DeviceId ?? ""))
                    route.DeviceName = NameOf(route.DeviceId);
        });
    }

    public void SetAppVolume(string key, float v)
    {
        Post(() =>
        {
            v = Math.Clamp(v, 0, 1);
            // The system sounds have no rule, so their volume is set on the sessions only and not
            // saved.
            if (key != SystemKey)
            {
                RuleFor(cfg, key, meta.TryGetValue(key, out var m) ? m.Name : null).Volume = v;
                saveAt = clock.ElapsedMilliseconds + 800;
            }
            // Dropping the base makes the next duck step scale from the new value.
            duckBase.Remove(key);
            bool ducked = cfg.Active.Apps.TryGetValue(key, out var ar) && ar.Duck;
            foreach (var s in sessions.Where(x => x.Key == key))
                try { s.Ctl.SimpleAudioVolume.Volume = v * (ducked ? duckCur : 1f); } catch { }
            softAt = clock.ElapsedMilliseconds + 90;
        });
    }

    public void SetAppMute(string key, bool mute)
    {
        Post(() =>
        {
            if (key != SystemKey) { RuleFor(cfg, key, null).Mute = mute; saveAt = clock.ElapsedMilliseconds + 800; }
            foreach (var s in sessions.Where(x => x.Key == key))
                try { s.Ctl.SimpleAudioVolume.Mute = mute; } catch { }
            dirty = true;
        });
    }

    public void SetAllMute(bool mute)
    {
        Post(() =>
        {
            foreach (var s in sessions)
                try { s.Ctl.SimpleAudioVolume.Mute = mute; } catch { }
            dirty = true;
        });
    }

    public void SetDeviceVolume(string id, float v)
    {
        Post(() => { if (devices.TryGetValue(id ?? "", out var d)) try { d.AudioEndpointVolume.MasterVolumeLevelScalar = Math.Clamp(v, 0, 1); } catch { } softAt = clock.ElapsedMilliseconds + 90; });
    }

    public void SetDeviceMute(string id, bool m)
    {
        Post(() => { if (devices.TryGetValue(id ?? "", out var d)) try { d.AudioEndpointVolume.Mute = m; } catch { } dirty = true; });
    }

    /// Move the main volume one key press; acts on the device we actually listen on.
    public void NudgeGlobal(float delta, bool toggleMute)
    {
        Post(() =>
        {
            string? id = sinkId is not null && sinkOwned ? globalId : defaultId;
            if (id is null || !devices.TryGetValue(id, out var dev)) return;
            try
            {
                var epv = dev.AudioEndpointVolume;
                if (toggleMute) epv.Mute = !epv.Mute;
                else
                {
                    // Moves on a grid of 1/50 and snaps values that are off it. For example, 0.40
                    // → 20 + 1 → 0.42, and 0.413 → round(20.65) = 21 + 1 → 0.44.
                    epv.MasterVolumeLevelScalar = Math.Clamp((float)Math.Round(epv.MasterVolumeLevelScalar * 50 + (delta > 0 ? 1 : -1)) / 50, 0, 1);
                    // Only raising the volume unmutes; lowering leaves the mute alone.
                    if (delta > 0 && epv.Mute) epv.Mute = false;
                }
                GlobalVolumeChanged?.Invoke(Shorten(NameOf(id)), epv.MasterVolumeLevelScalar, epv.Mute);
            }
            catch { }
            softAt = clock.ElapsedMilliseconds + 90;
        });
    }

    /// Pick the listening device: without the sink it becomes the default, and the
    /// profile stores it.
    public void SetGlobalDevice(string? id)
    {
        Post(() =>
        {
            if (!Usable(id)) return;
            // While the sink is held, the default is left on the sink and only the profile's pick
            // changes; ManageDefault then routes to it.
            if (sinkId is null || !sinkOwned)
                try { AppRouting.SetDefaultDevice(id!); } catch (Exception ex) { Log?.Invoke("default: " + ex.Message); }
            cfg.Active.GlobalDeviceId = id;
            cfg.Active.GlobalDeviceName = NameOf(id);
            saveAt = clock.ElapsedMilliseconds + 400;
            dirty = true;
        });
    }

    public void CycleGlobalDevice()
    {
        Post(() =>
        {
            var ids = devices.Keys.Where(Usable).OrderBy(k => NameOf(k)).ToList();
            if (ids.Count < 2) return;
            // If the current device is not in the list, IndexOf gives −1 and the first device by
            // name is chosen. SetGlobalDevice posts again, so the switch runs on a later queue
            // turn.
            SetGlobalDevice(ids[(ids.IndexOf(globalId!) + 1) % ids.Count]);
        });
    }

    public void ActivateProfile(string id, string source)
    {
        Post(() => DoActivate(id, source));
    }

    private void DoActivate(string id, string source)
    {
        var p = cfg.Profiles.FirstOrDefault(x => x.Id == id);
        if (p is null) return;
        bool changed = cfg.ActiveProfileId != id;
        // A profile without a pick of its own carries over where this one listens;
        // the pick is stored, so it stays there afterwards.
        if (p.GlobalDeviceId is null && Usable(globalId))
        { p.GlobalDeviceId = globalId; p.GlobalDeviceName = NameOf(globalId); }
        cfg.ActiveProfileId = id;
        // Without the sink, the profile's device becomes the default.
        if (sinkId is null || !sinkOwned)
        {
            if (Usable(p.GlobalDeviceId) && p.GlobalDeviceId != defaultId)
                try { AppRouting.SetDefaultDevice(p.GlobalDeviceId!); } catch { }
        }
        // Cleared so the new profile's volumes are applied, and ducking re-reads the bases that
        // they replace. A base with no stored volume stays: while ducked, the session reads low.
        volumeApplied.Clear();
        foreach (var (key, rule) in p.Apps) if (rule.Volume is not null) duckBase.Remove(key);
        saveAt = clock.ElapsedMilliseconds + 400;
        dirty = true;
        // Re-activating the active profile by hand still reports, while an automation does so only
        // on a real change.
        if (changed || source != "auto") ProfileSwitched?.Invoke(p.Name, source);
    }

    /// Play a short sound straight on the device we listen on.
    public void PlaySound(byte[] wav)
    {
        Post(() =>
        {
            // Only one sound plays at a time; the previous player and reader are closed before the
            // next one starts.
            foreach (var d in sounds) { try { d.Dispose(); } catch { } }
            sounds.Clear();
            string? id = sinkId is not null && sinkOwned ? globalId : defaultId;
            if (id is null || !devices.TryGetValue(id, out var dev)) return;
            try
            {
                var reader = new WaveFileReader(new MemoryStream(wav));
                var o = new WasapiOut(dev, AudioClientShareMode.Shared, false, 80);
                sounds.Add(o); sounds.Add(reader);
                o.Init(reader);
                o.Play();
            }
            catch (Exception ex) { Log?.Invoke("sound: " + ex.Message); }
        });
    }

    // ----------------------------------------------------- automations

    private HashSet<string>? prevDevices, prevApps;
    private bool prevTimeInit;

    private void RunAutomations()
    {
        var nowDevices = new HashSet<string>(devices.Keys);
        var nowApps = new HashSet<string>(sessions.Select(s => s.Key), StringComparer.OrdinalIgnoreCase);

        string? target = null;
        // The first pass has no previous set and only records, so devices and apps present at
        // start do not switch profiles. When several automations match in one pass, the last one
        // wins.
        if (prevDevices is not null)
            foreach (var a in cfg.Automations.Where(a => a.On && a.Match is not null))
            {
                if (a.Kind == "device" && nowDevices.Contains(a.Match!) && !prevDevices.Contains(a.Match!)) target = a.ProfileId;
                else if (a.Kind == "app" && nowApps.Contains(a.Match!) && !prevApps!.Contains(a.Match!)) target = a.ProfileId;
            }

        // Time ranges are checked against the clock and fire on the edge.
        foreach (var a in cfg.Automations.Where(a => a.Kind == "time" && a.Match is not null))
        {
            bool now = InTimeRange(a.Match!);
            bool was = prevTime.TryGetValue(a.Id, out var w) && w;
            // prevTimeInit keeps a range that is already running at startup from firing.
            if (a.On && now && !was && prevTimeInit) target = a.ProfileId;
            prevTime[a.Id] = now;
        }
        prevTimeInit = true;

        prevDevices = nowDevices; prevApps = nowApps;
        if (target is not null && target != cfg.ActiveProfileId) DoActivate(target, "auto");
    }

    private static bool InTimeRange(string range)
    {
        var parts = range.Split('-');
        if (parts.Length != 2) return false;
        if (!TimeSpan.TryParse(parts[0], out var a) || !TimeSpan.TryParse(parts[1], out var b)) return false;
        var now = DateTime.Now.TimeOfDay;
        // The end is exclusive. "22:00-06:00" holds at 23:00 and 05:59 but not at 06:00. Equal
        // ends give an empty range.
        return a <= b ? now >= a && now < b : now >= a || now < b; // wraps midnight
    }

    // -------------------------------------------------------- levels

    /// The drop applied to other apps right now; 1 when nobody is talking.
    private float duckCur = 1f;

    private void Levels()
    {
        var peaks = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in sessions)
        {
            float v = 0;
            try { v = s.Ctl.AudioMeterInformation.MasterPeakValue; } catch { }
            if (!peaks.TryGetValue(s.Key, out float old) || v > old) peaks[s.Key] = v;
        }

        // Talking is detected even before ducking is asked for, so switching it on
        // mid-call works immediately; holding the level 0.7 s rides out the pauses.
        var p = cfg.Active;
        long nowMs = clock.ElapsedMilliseconds;
        foreach (var (key, v) in peaks)
            if (v > 0.03f && p.Apps.TryGetValue(key, out var ar) && ar.Voice) voiceUntil = nowMs + 700;
        float target = nowMs < voiceUntil ? cfg.Settings.DuckLevel : 1f;
        // Ducking goes down fast and comes back slowly, at one step per meter tick (about 45 ms).
        // With DuckLevel 0.3 and duckCur 1: 1 + (0.3 − 1) × 0.35 = 0.755, then 0.596. On release
        // from 0.3: 0.3 + 0.7 × 0.1 = 0.37.
        float next = duckCur + (target - duckCur) * (target < duckCur ? 0.35f : 0.1f);
        // Snaps once within 0.01 of the target, so the approach ends instead of creeping forever.
        if (Math.Abs(next - target) < 0.01f) next = target;
        // Session volumes are written only when the level moved by more than 0.001, so a steady
        // state causes no writes.
        if (Math.Abs(next - duckCur) > 0.001f)
        {
            duckCur = next;
            foreach (var kv in p.Apps.Where(a => a.Value.Duck))
                foreach (var s in sessions.Where(x => x.Key == kv.Key))
                    try
                    {
                        // The volume before ducking is remembered once and scaled from then on.
                        if (!duckBase.TryGetValue(kv.Key, out float baseVol))
                            duckBase[kv.Key] = baseVol = kv.Value.Volume ?? s.Ctl.SimpleAudioVolume.Volume;
                        s.Ctl.SimpleAudioVolume.Volume = Math.Clamp(baseVol * duckCur, 0, 1);
                    }
                    catch { }
            // Back at full level the remembered bases are dropped, so the next duck reads them
            // afresh.
            if (duckCur == 1f) duckBase.Clear();
        }

        MirrorVolume();

        // With no listener, no JSON is built, but ducking and mirroring above have already run.
        if (LevelsChanged is null) return;
        var devs = new Dictionary<string, float>();
        foreach (var d in devices.Values)
            if (d.ID != sinkId)
                try { devs[d.ID] = d.AudioMeterInformation.MasterPeakValue; } catch { }
        // Spectra of the captured apps; several processes of one app keep the highest bars.
        var spectra = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var (pid, ap) in pipelines)
        {
            if (!pipeKey.TryGetValue(pid, out var pk)) continue;
            int[]? bars = ap.Spectrum();
            if (bars is null) continue;
            if (spectra.TryGetValue(pk, out var have))
            {
                for (int i = 0; i < bars.Length; i++)
                    if (bars[i] > have[i]) have[i] = bars[i];
            }
            else spectra[pk] = bars;
        }
        LevelsChanged(System.Text.Json.JsonSerializer.Serialize(new { type = "levels", apps = peaks, devices = devs, spectrum = spectra, ducking = duckCur < 0.99f }, Store.Json));
    }

    private string? mirrorFor;
    /// Last volume put onto the driver channel, remembered so a change made on
    /// what the user listens on is only spilled again when it really was changed.
    private float mirrorVol;

    /// The driver's master follows whatever the user listens on, in both directions:
    /// a volume key or the slider changes what the sink reports, and dragging the
    /// sink's own volume changes what is being heard. The sink itself stays muted.
    private void MirrorVolume()
    {
        if (sinkId is null || !sinkOwned) { mirrorFor = null; return; }
        if (!devices.TryGetValue(sinkId, out var sink)) return;
        if (globalId is null || !devices.TryGetValue(globalId, out var target))
        { mirrorFor = null; MuteSink(sink); return; }

        try
        {
            var se = sink.AudioEndpointVolume;
            var te = target.AudioEndpointVolume;
            float sinkVol = se.MasterVolumeLevelScalar, heardVol = te.MasterVolumeLevelScalar;
            // mutedSink == sinkId with the sink reporting unmuted means someone unmuted it by hand
            // after MuteSink ran; the branches below read that as a mute toggle meant for the
            // listened device.
            bool sinkUnmuted = mutedSink == sinkId && !se.Mute;
            // The branches are checked in this order, so when both sides moved since the last tick
            // the sink's value wins and the listened device's change is overwritten. A change
            // counts only when it differs from mirrorVol by more than 0.004, which absorbs the
            // rounding the endpoints apply to a written value.
            if (mirrorFor != globalId)
            {
                // Adopt the device as-is: a later read of the driver must never
                // overwrite what was just heard there.
                se.MasterVolumeLevelScalar = heardVol;
                mirrorFor = globalId; mirrorVol = heardVol;
            }
            else if (Math.Abs(sinkVol - mirrorVol) > 0.004f)
            {
                te.MasterVolumeLevelScalar = sinkVol;
                // A volume move that arrives together with a hand-made unmute also unmutes the
                // listened device, so raising the sink from a muted state is heard.
                if (sinkUnmuted && te.Mute) te.Mute = false;
                mirrorVol = sinkVol;
                dirty = true;
            }
            else if (sinkUnmuted)
            {
                // The sink's mute was toggled by hand: pass that on to the device we
                // listen on; the sink is muted again below.
                te.Mute = !te.Mute;
                dirty = true;
            }
            else if (Math.Abs(heardVol - mirrorVol) > 0.004f) { se.MasterVolumeLevelScalar = heardVol; mirrorVol = heardVol; }
        }
        catch { }
        // Runs after every mirror step, so any unmute of the sink lasts at most one meter tick.
        MuteSink(sink);
    }

    // ------------------------------------------------------- publish

    private void PublishState()
    {
        var p = cfg.Active;
        bool owning = sinkId is not null && sinkOwned;
        string? shownDefault = owning ? globalId : defaultId;
        // Written on the engine thread and read elsewhere, hence volatile.
        HearId = sinkId is not null && sinkOwned ? globalId : defaultId;

        var devs = new List<DeviceInfo>();
        foreach (var d in devices.Values.Where(d => d.ID != sinkId).OrderBy(d => d.ID == shownDefault ? 0 : 1).ThenBy(d => NameOf(d.ID)))
        {
            var di = new DeviceInfo { Id = d.ID, Name = Shorten(NameOf(d.ID)), Kind = KindOf(NameOf(d.ID)), Active = true, IsDefault = d.ID == shownDefault };
            try { di.Volume = d.AudioEndpointVolume.MasterVolumeLevelScalar; di.Mute = d.AudioEndpointVolume.Mute; } catch { }
            devs.Add(di);
        }
        // A rule can point at a device that is unplugged; show it crossed out rather
        // than hiding that the choice exists and silently does nothing.
        foreach (var r in p.Apps.Values.SelectMany(a => a.Routes))
            if (r.DeviceId != null && r.DeviceId != sinkId && devs.All(d => d.Id != r.DeviceId))
                devs.Add(new DeviceInfo { Id = r.DeviceId, Name = Shorten(r.DeviceName ?? "Unbekanntes Gerät"), Kind = "speaker", Active = false });

        var apps = new List<AppInfo>();
        foreach (var g in sessions.GroupBy(s => s.Key))
        {
            var first = g.First();
            var ai = new AppInfo { Key = g.Key, Running = true, Routable = g.Key != SystemKey };
            if (g.Key == SystemKey) { ai.Name = "Systemklänge"; ai.Mode = "global"; }
            else
            {
                meta.TryGetValue(g.Key, out var m);
                ai.Name = m?.Name ?? g.Key;
                ai.HasIcon = m?.Icon is not null;
                ai.Mode = modes.TryGetValue(g.Key, out var md) ? md : "global";
            }
            try { ai.Volume = first.Ctl.SimpleAudioVolume.Volume; ai.Mute = first.Ctl.SimpleAudioVolume.Mute; } catch { }
            if (p.Apps.TryGetValue(g.Key, out var rule))
            {
                ai.Rule = rule;
                // While ducked, show what the user set, not the ducked level.
                if (rule.Duck && duckBase.TryGetValue(g.Key, out float bv)) ai.Volume = bv;
            }
            apps.Add(ai);
        }
        // Rules for apps that are idle right now still get a row, in case they have to be
        // unmuted from here; a rule with nothing to show stays hidden.
        foreach (var kv in p.Apps)
        {
            if (apps.Any(a => string.Equals(a.Key, kv.Key, StringComparison.OrdinalIgnoreCase))) continue;
            if (kv.Value.Routes.Count == 0 && !kv.Value.NeedsProcessing && !kv.Value.Duck && !kv.Value.Voice) continue;
            apps.Add(new AppInfo { Key = kv.Key, Name = kv.Value.Name ?? kv.Key, Running = false, Routable = true, Mode = "global", Volume = kv.Value.Volume ?? 1f, Rule = kv.Value, HasIcon = meta.TryGetValue(kv.Key, out var gm) && gm.Icon is not null });
        }
        apps = apps.OrderBy(a => a.Key == SystemKey ? 2 : a.Running ? 0 : 1).ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

        string? sinkName = sinkId is not null ? Shorten(NameOf(sinkId)) : null;
        var outs = devices.Values.Select(d => new { id = d.ID, name = Shorten(NameOf(d.ID)), isDefault = d.ID == shownDefault })
                          .OrderBy(d => d.name).ToList();

        var json = System.Text.Json.JsonSerializer.Serialize(new
        {
            type = "state", devices = devs, apps,
            profiles = cfg.Profiles.Select(x => new { id = x.Id, name = x.Name, hotkey = x.Hotkey, rules = x.Apps.Count(a => a.Value.Routes.Count > 0), global = x.GlobalDeviceName, desc = Describe(x) }),
            active = p.Id, defaultId = shownDefault, settings = cfg.Settings, automations = cfg.Automations,
            sink = new { id = sinkId, name = sinkName, available = AppRouting.Available, owning, fixedId = cfg.Settings.SinkDeviceId, paused = sinkPaused },
            outputs = outs, bands = AppDsp.Bands,
        }, Store.Json);
        // Identical state is not sent again.
        if (json == lastStateJson) return;
        lastStateJson = json;
        StateChanged?.Invoke(json);
    }

    private static List<string> Describe(Profile p)
    {
        var parts = new List<string>();
        if (p.GlobalDeviceName is not null) parts.Add("Alles → " + Shorten(p.GlobalDeviceName));
        // At most three lines: the listening device and up to two routed apps, or three apps.
        foreach (var r in p.Apps.Where(a => a.Value.Routes.Count > 0).Take(3 - parts.Count))
            parts.Add((r.Value.Name ?? r.Key) + " → " + string.Join(" + ", r.Value.Routes.Select(x => Shorten(x.DeviceName ?? "?"))));
        if (parts.Count == 0) parts.Add("Noch keine Regeln");
        return parts;
    }

    private static string Shorten(string name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        int cut = name.IndexOf(" (", StringComparison.Ordinal);
        var core = cut > 0 ? name[..cut] : name;
        if (cut > 0 && (core.Equals("Lautsprecher", StringComparison.OrdinalIgnoreCase)
                    || core.Equals("Speakers", StringComparison.OrdinalIgnoreCase)
                    || core.Equals("Kopfhörer", StringComparison.OrdinalIgnoreCase)
                    || core.Equals("Headphones", StringComparison.OrdinalIgnoreCase)
                    || core.Equals("Digitale Ausgabe", StringComparison.OrdinalIgnoreCase)))
        {
            // Role-named devices are identified by their chipset, which is their proper name.
            var detail = name[(cut + 2)..].TrimEnd(')');
            // For example, "Speakers (USB Audio)" becomes "Speakers · USB Audio". A long or
            // generic detail keeps just the role name.
            if (detail.Length <= 22 && !detail.Contains("High Definition")) return core + " · " + detail;
        }
        return char.ToUpperInvariant(core[0]) + core[1..];
    }

    // ------------------------------------------------------ shutdown

    private void Shutdown()
    {
        try
        {
            if (saveAt != 0 && Persist) Store.Save(cfg);
            foreach (var p in pipelines.Values) p.Dispose();
            foreach (var o in outputs.Values) o.Dispose();
            foreach (var d in sounds)
            {
                try { d.Dispose(); } catch { }
            }
            // Hand the device back only while we still hold it.
            ReleaseSink();
            if (sinkOwned)
            {
                string? back = Usable(globalId) ? globalId : realDefault;
                if (back is not null) AppRouting.SetDefaultDevice(back);
                SetRestore(null);
            }
            en?.UnregisterEndpointNotificationCallback(this);
        }
        catch { }
    }

    /// Called from a signal handler: unmute the sink and put back the default device
    /// before the process dies. Safe to call from any thread.
    public static void EmergencyRestore()
    {
        string? id = restoreId, heldMute = mutedSink;
        if (id is null && heldMute is null) return;
        Unmute(heldMute);
        // Both values are cleared, so a second call does nothing.
        mutedSink = null;
        try
        { if (id is not null) AppRouting.SetDefaultDevice(id); restoreId = null; File.Delete(RestoreFile); }
        catch { }
    }

    public void Dispose()
    {
        if (stopping) return;
        // Post ignores new actions from here on. The loop ends after its current turn, and
        // Shutdown runs on the engine thread.
        stopping = true;
        if (thread.IsAlive) thread.Join(3000);
    }

    // ------------------------------------------------------- IMMNotificationClient

    void IMMNotificationClient.OnDeviceStateChanged(string deviceId, DeviceState newState) { devicesDirty = true; dirty = true; }
    /// <summary>
    /// Called on other threads; it only sets flags, and the loop does the work.
    /// </summary>
    void IMMNotificationClient.OnDeviceAdded(string pwstrDeviceId) { devicesDirty = true; dirty = true; }
    void IMMNotificationClient.OnDeviceRemoved(string deviceId) { devicesDirty = true; dirty = true; }
    void IMMNotificationClient.OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId) { dirty = true; }
    void IMMNotificationClient.OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }

    private sealed class Sess
    {
        public AudioSessionControl Ctl = null!;
        public int Pid;
        public string Key = "";
        public string DeviceId = "";
        public bool Playing;
    }

    private sealed class AppMeta
    {
        public string Name = "";
        public byte[]? Icon;
    }
}
