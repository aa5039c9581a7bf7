/*
 * Captures one microphone through WASAPI, mixes each buffer down to mono, runs it through a
 * MicChain, and sends the result to an optional monitor device and an optional second output
 * device. Host commands arrive as JSON through Command, which changes settings under a shared lock
 * and then calls Sync so that capture and outputs match what is currently wanted. A 30 ms timer
 * handles push-to-talk muting, recovery after capture stops, the end of a noise calibration
 * window, and the record-then-play test. The capture thread reads format, chain, monitor and cable
 * without the lock, copying each to a local first. State JSON goes out through Changed only when
 * its text differs from the last push, while meter readings go out through Levels at most once per
 * 50 ms.
 */
using System.Text.Json;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using SoundManager.Core;

namespace SoundManager.Audio;

/// <summary>
/// The engine starts paused, so Wanted is false and nothing is captured until Resume is called.
/// </summary>
internal sealed class MicEngine : IDisposable
{
    private readonly MMDeviceEnumerator en = new();
    /// <summary>
    /// The timer first fires after 400 ms and then every 30 ms; Tick uses TryEnter, so a tick that
    /// finds the gate busy is skipped.
    /// </summary>
    private readonly System.Threading.Timer poll;
    private MicSettings cfg;
    private MicChain? chain;
    private WasapiCapture? capture;
    private MMDevice? device;
    private string? deviceId;
    private WaveFormat? format;
    /// <summary>
    /// Monitor and cable are live streams fed from OnData, while playback holds only the test-take
    /// player and is closed by Tick or Dispose.
    /// </summary>
    private Out? monitor, cable, playback;
    private bool watching;
    private bool paused = true;
    private bool disposed;
    /// <summary>
    /// The RecordingStopped handler sets this on the capture side and Tick reads and clears it, so
    /// it is volatile.
    /// </summary>
    private volatile bool lost;
    private long lastLevels;
    /// <summary>
    /// Holds the last JSON handed to Changed, compared as a plain string to suppress duplicate
    /// pushes.
    /// </summary>
    private string? lastState;
    private bool keyWasDown;
    /// <summary>
    /// Samples of the test recording. OnData appends while PlayTake copies, so both lock on the
    /// list itself.
    /// </summary>
    private List<float>? take;
    private int takeRate;
    /// <summary>
    /// Holds "idle", "recording" or "playing"; StartTest only acts in "idle".
    /// </summary>
    private string testPhase = "idle";
    private long testEnds;
    /// <summary>
    /// Zero means no calibration is pending; otherwise it holds the TickCount64 deadline of the
    /// window.
    /// </summary>
    private long calibrateUntil;
    private double calibrateSum;
    private int calibrateCount;
    private float calibratePeak;

    public event Action<string>? Changed;
    public event Action<string>? Levels;
    public event Action<MicSettings>? Save;
    public event Action<bool>? MuteChanged;
    /// <summary>
    /// This is the fallback output id for the monitor and the test take when MonitorDeviceId is
    /// null. With the default null result, the monitor stays closed and the take plays on the
    /// default render endpoint.
    /// </summary>
    public Func<string?> HearDevice = () => null;

    private readonly object gate = new();

    public MicEngine(MicSettings settings)
    {
        cfg = settings ?? new MicSettings();
        poll = new System.Threading.Timer(_ => Tick(), null, 400, 30);
    }

    public MicSettings Settings => cfg;

    // ----- commands --------------------------------------------------------

    public void Command(string cmd, JsonElement m)
    {
        // Every command runs its switch and Sync under the gate. PushState runs after the lock is
        // released, and StateJson takes the gate itself.
        lock (gate)
        {
            switch (cmd)
            {
                // Only a JSON true "on" turns watching on; a missing property or any other value
                // turns it off.
                case "mic.watch": watching = m.TryGetProperty("on", out var o) && o.ValueKind == JsonValueKind.True; break;
                case "mic.set": Apply(m); break;
                case "mic.volume":
                    // The value is clamped into 0..1. A missing value, a missing device or a COM
                    // error is swallowed and leaves the volume unchanged.
                    try { var h = Device(); if (h is not null) h.AudioEndpointVolume.MasterVolumeLevelScalar = Math.Clamp(m.GetProperty("value").GetSingle(), 0f, 1f); } catch { }
                    break;
                // With "value" present, only JSON true mutes and any other kind unmutes; without
                // it, the current mute state is flipped.
                case "mic.mute": SetMute(m.TryGetProperty("value", out var mu) ? mu.ValueKind == JsonValueKind.True : !IsMuted()); break;
                case "mic.default":
                    try
                    {
                        AppRouting.SetDefaultDevice(m.GetProperty("id").GetString()!);
                        // Clearing DeviceId makes Device() follow the default communications
                        // capture endpoint, and Restart rebuilds capture on it.
                        cfg.DeviceId = null;
                        Save?.Invoke(cfg);
                        Restart();
                    }
                    catch { }
                    break;
                case "mic.test": StartTest(); break;
                case "mic.calibrate":
                    // For the next 3000 ms Wanted stays true, so Sync starts capture even if
                    // nothing else needs it, and OnData accumulates raw levels.
                    calibrateUntil = Environment.TickCount64 + 3000;
                    calibrateSum = 0; calibrateCount = 0; calibratePeak = 0f;
                    break;
                case "mic.preset": Preset(m.TryGetProperty("name", out var n) ? n.GetString() : null); break;
            }
            // Sync runs after every command, so any change to watching, monitor, output or device
            // takes effect at once.
            Sync();
        }
        PushState();
    }

    private void Apply(JsonElement m)
    {
        // merge partial settings into current
        var dict = new Dictionary<string, JsonElement>();
        // Partial settings are merged by serializing the current settings into a name-to-value
        // map, overlaying incoming properties, and deserializing the whole map. An incoming name
        // is kept only if the serialized settings already have it or it is one of the five listed
        // ids and key names; "cmd" and unknown names are dropped.
        using (var doc = JsonDocument.Parse(JsonSerializer.Serialize(cfg, Store.Json)))
            foreach (var p in doc.RootElement.EnumerateObject()) dict[p.Name] = p.Value.Clone();
        foreach (var p in m.EnumerateObject())
            if (p.Name != "cmd" && (dict.ContainsKey(p.Name) || p.Name is "deviceId" or "monitorDeviceId" or "outputDeviceId" or "muteHotkey" or "talkKeyName"))
                dict[p.Name] = p.Value.Clone();
        try
        {
            // If the merged JSON fails to deserialize, cfg stays as it was and Clamp, Configure
            // and Save are skipped.
            cfg = JsonSerializer.Deserialize<MicSettings>(JsonSerializer.Serialize(dict), Store.Json) ?? cfg;
        }
        catch { return; }
        cfg.Clamp();
        chain?.Configure(cfg);
        Save?.Invoke(cfg);
    }

    private void Preset(string? name)
    {
        // Every stage except the limiter is switched off and the ten EQ gains are zeroed before
        // the named preset is applied. A null or unknown name therefore leaves only the limiter
        // on, and null is recorded as "off".
        cfg.Hpf = cfg.Denoise = cfg.Gate = cfg.Eq = cfg.Comp = cfg.DeEss = cfg.Agc = false;
        cfg.Limiter = true;
        cfg.Preset = name ?? "off";
        cfg.EqGains = new float[10];
        switch (name)
        {
            case "clear":
                cfg.Hpf = true; cfg.HpfHz = 90;
                cfg.Denoise = true; cfg.DenoiseDb = 14;
                cfg.Eq = true; cfg.EqGains = [-6, -3, -1, -2, 0, 0, 2, 3, 1, 0];
                cfg.Comp = true; cfg.CompThresholdDb = -20; cfg.CompRatio = 3; cfg.CompMakeupDb = 3;
                break;
            case "podcast":
                cfg.Hpf = true; cfg.HpfHz = 80;
                cfg.Denoise = true; cfg.DenoiseDb = 12;
                cfg.Gate = true; cfg.GateOpenDb = -42;
                cfg.Eq = true; cfg.EqGains = [-4, 0, 2, -2, -1, 0, 2, 3, 2, 1];
                cfg.Comp = true; cfg.CompThresholdDb = -22; cfg.CompRatio = 4; cfg.CompMakeupDb = 4;
                cfg.DeEss = true; cfg.DeEssDb = 6;
                break;
            case "stream":
                cfg.Hpf = true; cfg.HpfHz = 100;
                cfg.Denoise = true; cfg.DenoiseDb = 18;
                cfg.Gate = true; cfg.GateOpenDb = -38;
                cfg.Eq = true; cfg.EqGains = [-8, -4, -1, -2, 0, 1, 3, 3, 1, 0];
                cfg.Comp = true; cfg.CompThresholdDb = -18; cfg.CompRatio = 4; cfg.CompMakeupDb = 3;
                cfg.DeEss = true; cfg.DeEssDb = 5;
                cfg.Agc = true;
                break;
            case "noisy":
                cfg.Hpf = true; cfg.HpfHz = 120;
                cfg.Denoise = true; cfg.DenoiseDb = 26;
                cfg.Gate = true; cfg.GateOpenDb = -32; cfg.GateHoldMs = 250;
                cfg.Comp = true; cfg.CompThresholdDb = -18; cfg.CompRatio = 3; cfg.CompMakeupDb = 2;
                break;
        }
        cfg.Clamp();
        chain?.Configure(cfg);
        Save?.Invoke(cfg);
    }

    public void ToggleMute()
    {
        lock (gate) SetMute(!IsMuted());
        PushState();
    }

    /// <summary>
    /// Reports false both when there is no device and when reading the endpoint throws.
    /// </summary>
    private bool IsMuted() { try { return Device()?.AudioEndpointVolume.Mute == true; } catch { return false; } }

    private void SetMute(bool muted)
    {
        try
        {
            var d = Device();
            // Returns early when the state already matches, so MuteChanged fires only on a real
            // change.
            if (d is null || d.AudioEndpointVolume.Mute == muted) return;
            d.AudioEndpointVolume.Mute = muted;
            MuteChanged?.Invoke(muted);
        }
        catch { }
    }

    /// <summary>
    /// A configured device is used only while it is Active. Otherwise this falls back to the
    /// default communications capture endpoint, and returns null when there is none or on any
    /// error.
    /// </summary>
    private MMDevice? Device()
    {
        try
        {
            if (cfg.DeviceId is { } id)
            {
                var d = en.GetDevice(id);
                if (d.State == DeviceState.Active) return d;
            }
            return en.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)
                ? en.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Matches by case-insensitive substring, so a name such as "CABLE Output" counts as virtual.
    /// </summary>
    private static bool LooksVirtual(string name) =>
        new[] { "cable", "virtual", "voicemeeter", "vb-audio", "loopback" }
            .Any(k => name.Contains(k, StringComparison.OrdinalIgnoreCase));

    // ----- state -----------------------------------------------------------

    public string StateJson()
    {
        lock (gate)
        {
            try
            {
                var dev = Device();
                string? def = null, comm = null;
                try
                {
                    // Both lookups share one try, so if the console default throws, the
                    // communications id also stays null and no entry is flagged.
                    def = en.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console).ID;
                    comm = en.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications).ID;
                }
                catch { }
                var list = en.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                    .Select(x => new { id = x.ID, name = x.FriendlyName, isDefault = x.ID == def, isComms = x.ID == comm, virt = LooksVirtual(x.FriendlyName) })
                    .ToList();
                var pb = en.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                    .Select(x => new { id = x.ID, name = x.FriendlyName, virt = LooksVirtual(x.FriendlyName) })
                    .ToList();
                string? fmt = null;
                try
                {
                    var wf = dev?.AudioClient.MixFormat;
                    if (wf is not null)
                        fmt = (wf.SampleRate / 1000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
                            + " kHz · " + wf.BitsPerSample + " Bit · " + (wf.Channels == 1 ? "Mono" : wf.Channels == 2 ? "Stereo" : wf.Channels + " ch");
                }
                catch { }
                return JsonSerializer.Serialize(new
                {
                    type = "micState",
                    microphones = list,
                    playback = pb,
                    current = dev is null ? null : new
                    {
                        id = dev.ID, name = dev.FriendlyName,
                        level = dev.AudioEndpointVolume.MasterVolumeLevelScalar,
                        muted = dev.AudioEndpointVolume.Mute,
                        format = fmt,
                    },
                    settings = cfg,
                    running = capture is not null,
                    test = testPhase,
                }, Store.Json);
            }
            catch (Exception e)
            {
                // On any failure the host still gets a micState with empty lists, the settings and
                // the error message.
                return JsonSerializer.Serialize(new { type = "micState", microphones = Array.Empty<object>(), playback = Array.Empty<object>(), settings = cfg, error = e.Message }, Store.Json);
            }
        }
    }

    private void PushState()
    {
        var s = StateJson();
        if (s == lastState) return;
        lastState = s;
        Changed?.Invoke(s);
    }

    // ----- capture ---------------------------------------------------------

    private bool Wanted => !disposed && !paused && (watching || cfg.Monitor || cfg.OutputDeviceId is not null || testPhase == "recording" || Environment.TickCount64 < calibrateUntil);

    /// <summary>
    /// Sync reconciles capture with Wanted. It stops capture when capture is not wanted or the
    /// device id changed, starts it when it is missing, and then opens or closes the monitor and
    /// cable outputs.
    /// </summary>
    private void Sync()
    {
        var want = Wanted ? Device() : null;
        if (want is null || want.ID != deviceId) StopCapture();
        if (want is not null && capture is null)
        {
            try
            {
                device = want; deviceId = want.ID;
                // Event-driven shared capture with a 10 ms buffer; the chain is rebuilt for each
                // capture at that capture's sample rate.
                capture = new WasapiCapture(want, true, 10);
                format = capture.WaveFormat;
                chain = new MicChain(format.SampleRate);
                chain.Configure(cfg);
                capture.DataAvailable += OnData;
                // Events from an older capture are ignored by comparing the sender. Because
                // StopCapture clears the field before stopping, a deliberate stop never sets lost.
                capture.RecordingStopped += (s, _) => { if (capture == s as WasapiCapture) lost = true; };
                capture.StartRecording();
            }
            catch { StopCapture(); }
        }
        // Outputs exist only while capture runs, since OnData is their only feeder.
        if (capture is null) { Close(ref monitor); Close(ref cable); return; }
        // The monitor uses 25 ms latency and the cable 40 ms. A null id closes the output.
        Ensure(ref monitor, cfg.Monitor ? (cfg.MonitorDeviceId ?? HearDevice()) : null, 25);
        Ensure(ref cable, cfg.OutputDeviceId, 40);
    }

    private void Ensure(ref Out? o, string? id, int latency)
    {
        // An output is reopened when its target id changes. A null id just closes it, and a failed
        // open leaves it null so the next Sync retries.
        if (o is not null && o.Id != id) Close(ref o);
        if (id is null || o is not null) return;
        try
        {
            var dev = en.GetDevice(id);
            // A stereo float buffer at the capture rate holds one second and drops data on
            // overflow instead of blocking the capture thread.
            var buf = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(format!.SampleRate, 2))
            { DiscardOnBufferOverflow = true, BufferDuration = TimeSpan.FromSeconds(1) };
            var p = new WasapiOut(dev, AudioClientShareMode.Shared, true, latency);
            p.Init(buf);
            p.Play();
            o = new Out { Player = p, Buffer = buf, Id = id };
        }
        catch { o = null; }
    }

    private static void Close(ref Out? o) { o?.Dispose(); o = null; }

    private void StopCapture()
    {
        // The field is cleared before stopping so the RecordingStopped handler sees a non-current
        // sender and does not flag lost.
        var c = capture; capture = null; deviceId = null;
        if (c is not null) { try { c.DataAvailable -= OnData; c.StopRecording(); c.Dispose(); } catch { } }
        Close(ref monitor); Close(ref cable);
    }

    private void Restart() { StopCapture(); Sync(); }

    // ----- hot path: processing + routing ---------------------------------

    private float[] mono = new float[4800];
    /// <summary>
    /// 38 400 bytes is 4800 frames × 8 bytes, one float per left and right channel, matching the
    /// initial mono size.
    /// </summary>
    private byte[] outBytes = new byte[38_400];

    /// <summary>
    /// Runs on the capture thread for each buffer. It decodes to mono, feeds calibration,
    /// processes, records the take, routes to outputs and emits levels.
    /// </summary>
    private void OnData(object? sender, WaveInEventArgs e)
    {
        var fmt = format;
        var chain = this.chain;
        if (fmt is null || chain is null || e.BytesRecorded == 0) return;
        int bps = fmt.BitsPerSample / 8;
        int frames = e.BytesRecorded / (bps * fmt.Channels);
        // Both buffers grow together, so outBytes always has 8 bytes for every mono frame.
        if (mono.Length < frames) { mono = new float[frames]; outBytes = new byte[frames * 8]; }

        for (int i = 0; i < frames; i++)
        {
            float v = 0;
            for (int c = 0; c < fmt.Channels; c++)
            {
                int p = (i * fmt.Channels + c) * bps;
                // A 4-byte sample is read as float and a 2-byte sample as int16/32768. Anything
                // else is read as 24-bit: the three bytes go to the top of an int and an
                // arithmetic shift restores the sign, so bytes 00 00 80 give -8388608, which is
                // -1.0.
                v += bps == 4 ? BitConverter.ToSingle(e.Buffer, p)
                   : bps == 2 ? BitConverter.ToInt16(e.Buffer, p) / 32768f
                   : ((e.Buffer[p + 2] << 24 | e.Buffer[p + 1] << 16 | e.Buffer[p] << 8) >> 8) / 8388608f;
            }
            // Channels are averaged, so a left of 0.5 and a right of 0.1 give 0.3.
            mono[i] = v / fmt.Channels;
        }

        var now = Environment.TickCount64;
        // Calibration measures the signal before the chain, so the measurement does not depend on
        // the current processing settings.
        if (now < calibrateUntil)
            for (int i = 0; i < frames; i++) { calibrateSum += mono[i] * mono[i]; calibrateCount++; calibratePeak = MathF.Max(calibratePeak, MathF.Abs(mono[i])); }

        chain.Process(mono, frames);

        // The field is copied first because PlayTake can null it between the check and the add.
        var take = this.take;
        if (take is not null && testPhase == "recording")
            lock (take) for (int i = 0; i < frames; i++) take.Add(mono[i]);

        // route: cable first (priority), then monitor
        var mo = monitor;
        var cb = cable;
        if (mo is not null || cb is not null)
        {
            float mg = cfg.MonitorVolume;   // cable output is always at unity
            // Fill overwrites outBytes each time, so every Fill is followed by its own Feed: the
            // cable gets unity gain with a 200 ms cap, then the monitor gets MonitorVolume with a
            // 90 ms cap.
            if (cb is not null) { Fill(1f, frames); Feed(cb, frames, 200); }
            if (mo is not null) { Fill(mg, frames); Feed(mo, frames, 90); }
        }

        if (now - lastLevels >= 50)
        {
            lastLevels = now;
            Levels?.Invoke(JsonSerializer.Serialize(new
            {
                channel = "mic",
                inPeak = chain.InPeak, inRms = chain.InRms,
                peak = chain.OutPeak, gr = chain.GainReduction,
                gate = chain.GateOpen, noise = chain.NoiseFloorDb, clips = chain.Clips,
                agc = chain.AgcDb, spec = chain.Spectrum(),
            }));
            // Peaks are reset after each emit, so every reading covers only the last interval.
            chain.ResetPeaks();
        }
    }

    /// <summary>
    /// Writes each mono sample twice as interleaved left/right float32, 8 bytes per frame, matching
    /// the stereo float output buffers.
    /// </summary>
    private void Fill(float gain, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            float v = mono[i] * gain;
            BitConverter.TryWriteBytes(outBytes.AsSpan(i * 8), v);
            BitConverter.TryWriteBytes(outBytes.AsSpan(i * 8 + 4), v);
        }
    }

    private void Feed(Out o, int frames, int maxLagMs)
    {
        // cap latency: drop the backlog if the buffer has drifted (restart after a stall)
        if (o.Buffer.BufferedDuration.TotalMilliseconds > maxLagMs) o.Buffer.ClearBuffer();
        // Once the backlog exceeds maxLagMs, the whole buffer is cleared before the new block is
        // added.
        o.Buffer.AddSamples(outBytes, 0, frames * 8);
    }

    // ----- 30 ms tick: PTT/OPEN, device-lost, calibrate, periodic state ----

    private void Tick()
    {
        // Returns at once when the gate is held, so a slow command delays at most one tick.
        if (disposed || !Monitor.TryEnter(gate)) return;
        var dirty = false;
        try
        {
            // ----- Push to Talk / Push to Mute -----
            if (!paused && cfg.Mode != "open" && cfg.TalkKey > 0)
            {
                // The high bit of GetAsyncKeyState is set while the key is down.
                bool down = (GetAsyncKeyState(cfg.TalkKey) & 0x8000) != 0;
                // In "ptt" the mic is muted while the key is up. Any other mode besides "open"
                // mutes while the key is down.
                bool mute = cfg.Mode == "ptt" ? !down : down;
                // The check also runs when the key is unchanged, so a mute changed elsewhere is
                // forced back to what the key dictates.
                if (down != keyWasDown || IsMuted() != mute)
                {
                    keyWasDown = down;
                    try { var d = Device(); if (d is not null && d.AudioEndpointVolume.Mute != mute) { d.AudioEndpointVolume.Mute = mute; dirty = true; } } catch { }
                }
            }

            // ----- device lost → recreate -----
            if (lost) { lost = false; StopCapture(); Sync(); dirty = true; }

            // ----- noise calibrate -----
            var now = Environment.TickCount64;
            if (calibrateUntil != 0 && now >= calibrateUntil)
            {
                calibrateUntil = 0;
                // A result needs more than 1000 samples; a shorter window only ends the
                // calibration.
                if (calibrateCount > 1000)
                {
                    // Mean power in dB sets the gate. For example, a mean square of 1e-5 is -50 dB
                    // and a peak of 0.01 is -40 dB. That gives a gate of max(-40, -36) = -36 dB,
                    // clamped to -60..-20, and a denoise depth of 16 dB.
                    double db = 10 * Math.Log10(calibrateSum / calibrateCount + 1e-12);
                    cfg.GateOpenDb = (float)Math.Clamp(Math.Max(db + 10, 20 * Math.Log10(calibratePeak + 1e-6) + 4), -60, -20);
                    cfg.Gate = true; cfg.Denoise = true;
                    cfg.DenoiseDb = db > -45 ? 22 : db > -55 ? 16 : 10;
                    cfg.Hpf = true;
                    cfg.Clamp();
                    chain?.Configure(cfg); Save?.Invoke(cfg);
                }
                // Sync runs even without a result, so capture stops if calibration was its only
                // reason to run.
                Sync(); dirty = true;
            }

            // ----- test take: 5 s record → play back through output -----
            if (testPhase == "recording" && now >= testEnds)
            {
                PlayTake();
                dirty = true;
            }
            else if (testPhase == "playing" && now >= testEnds)
            {
                // After playback ends the test returns to idle, and Sync can release capture that
                // only the test kept running.
                testPhase = "idle"; Close(ref playback); Sync(); dirty = true;
            }

            // periodic refresh (skip when another push already covers this)
            if (!dirty && now / 30 % 50 == 0) dirty = true;
        }
        catch { }
        finally { Monitor.Exit(gate); }
        // State is pushed outside the lock on changes and also on ticks whose time in 30 ms units
        // is a multiple of 50, about every 1.5 s.
        if (dirty) PushState();
    }

    private void StartTest()
    {
        if (testPhase != "idle") return;
        // The capacity of 288 000 mono samples is six seconds at 48 kHz, more than the five-second
        // take.
        take = new List<float>(288000);
        testPhase = "recording";
        testEnds = Environment.TickCount64 + 5000;
        Sync();
        // The sample rate is read after Sync so it comes from the capture Sync just started. It
        // falls back to 48000 when capture failed.
        takeRate = format?.SampleRate ?? 48000;
    }

    private void PlayTake()
    {
        float[] data;
        // The take is copied under its lock and then the field is nulled, so OnData stops
        // recording into it.
        lock (take!) data = take.ToArray();
        take = null;
        testPhase = "playing";
        try
        {
            var id = cfg.MonitorDeviceId ?? HearDevice();
            var bytes = new byte[data.Length * 8];
            for (int i = 0; i < data.Length; i++) { BitConverter.TryWriteBytes(bytes.AsSpan(i * 8), data[i]); BitConverter.TryWriteBytes(bytes.AsSpan(i * 8 + 4), data[i]); }
            var src = new RawSourceWaveStream(new MemoryStream(bytes), WaveFormat.CreateIeeeFloatWaveFormat(takeRate, 2));
            var dev = id is not null ? en.GetDevice(id) : en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            // Playback is not event-driven and uses 80 ms latency. The take is duplicated into
            // stereo float at the recorded rate.
            var p = new WasapiOut(dev, AudioClientShareMode.Shared, false, 80);
            p.Init(src); p.Play();
            playback = new Out { Player = p, Id = "take" };
            // The end time is the take length plus 300 ms, so 240 000 samples at 48 kHz end 5300
            // ms from now.
            testEnds = Environment.TickCount64 + (long)(data.Length * 1000.0 / takeRate) + 300;
        }
        catch { testPhase = "idle"; }
        Sync();
    }

    // ----- host lifecycle --------------------------------------------------

    public void Stop() { lock (gate) { paused = true; watching = false; StopCapture(); } }
    /// <summary>
    /// Resume clears paused, reconciles capture, and then pushes state outside the lock.
    /// </summary>
    public void Resume() { lock (gate) { paused = false; Sync(); } PushState(); }

    public void Dispose()
    {
        // The flag is set before anything else, so Tick returns early and Wanted is false while
        // capture is torn down.
        disposed = true;
        try { poll.Dispose(); } catch { }
        lock (gate) { StopCapture(); Close(ref playback); }
    }

    /// <summary>
    /// Out bundles a player with its feed buffer and target id. The test-take instance has no
    /// buffer.
    /// </summary>
    private sealed class Out : IDisposable
    {
        public WasapiOut Player = null!;
        public BufferedWaveProvider Buffer = null!;
        public string? Id;
        /// <summary>
        /// Stops and disposes the player and swallows any error. The buffer needs no disposal.
        /// </summary>
        public void Dispose() { try { Player?.Stop(); Player?.Dispose(); } catch { } }
    }

    /// <summary>
    /// Native key-state query used for push-to-talk polling.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);
}
