/*
 * Runs an end-to-end check of the audio engine against the machine's real render devices and
 * writes a numbered result line for each step to a log file. Run picks a spare pass-through device
 * and builds a one-profile Config around it. It starts AudioEngine and spawns a PowerShell process
 * that loops a 250 Hz tone. It then checks, in order: the engine owns the default device, EQ
 * changes show up live in the spectrum, routing moves the app between devices, the stream has no
 * gaps, and the default is back after dispose. levelMsgs and lastSpectrum are written by the
 * LevelsChanged handler and polled by the test thread. The finally block kills the player,
 * disposes the engine and puts the original default back, on both the success and the failure
 * path.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using NAudio.CoreAudioApi;
using SoundManager.Audio;
using SoundManager.Core;

namespace SoundManager;

/// <summary>
/// Pure logic check (no WPF): pass-through + an app that plays a tone into it.
/// Verifies that the engine moves the app onto a virtual endpoint, that the pass-through
/// receives the audio, and that the default device is restored afterwards.
/// </summary>
static class SelfTest
{
    public static int Run(string logPath)
    {
        var log = new StringBuilder();
        // The whole log is rewritten on every line, so the file shows how far the run got even if
        // the process dies partway.
        void Line(string s) { log.AppendLine(s); File.WriteAllText(logPath, log.ToString()); }
        Process? player = null;
        AudioEngine? engine = null;
        MMDevice? defAtStart = null;
        try
        {
            var enumr = new MMDeviceEnumerator();
            var devs = enumr.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();
            defAtStart = enumr.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            Line("default before: " + defAtStart.FriendlyName);

            // Pass-through: a spare "Digitale Ausgabe..." device that is not the current default.
            MMDevice? sink = devs.FirstOrDefault(d => d.FriendlyName.StartsWith("Digitale Ausgabe")
                                                     && d.ID != defAtStart.ID);
            // The second device is optional: if none qualifies, other stays null and steps 4 and 5
            // are skipped. It must differ from both the start default and the pass-through.
            MMDevice? other = devs.FirstOrDefault(d => d.ID != defAtStart.ID
                                                     && d.ID != sink?.ID
                                                     && !d.FriendlyName.Contains("NVIDIA"));
            if (sink == null) { Line("FAIL no spare device to use as pass-through"); return 1; }
            Line($"pass-through: {sink.FriendlyName} | second device: {other?.FriendlyName ?? "none"}");

            var cfg = new Config { Profiles = { new Profile { Name = "Test" } } };
            cfg.ActiveProfileId = cfg.Profiles[0].Id;
            cfg.Settings.SinkDeviceId = sink.ID;            // pass-through = default, matches live usage
            engine = new AudioEngine(cfg) { Persist = false };
            engine.Log += s => Line("  [engine] " + s);
            // Only spectra for the powershell.exe key are captured; levelMsgs counts every
            // message, whichever apps it covers.
            int levelMsgs = 0; int[]? lastSpectrum = null;
            engine.LevelsChanged += json =>
            {
                levelMsgs++;
                using var d = JsonDocument.Parse(json);
                if (d.RootElement.GetProperty("spectrum").TryGetProperty("powershell.exe", out var sp))
                    lastSpectrum = sp.EnumerateArray().Select(x => x.GetInt32()).ToArray();
            };
            // Clears lastSpectrum, waits 400 ms, then returns the highest band of whatever
            // spectrum arrived in that window, or -1 if none came.
            int SpectrumPeak()
            {
                lastSpectrum = null;
                Thread.Sleep(400);
                int[]? s = lastSpectrum;
                return s == null ? -1 : s.Max();
            }
            engine.Start();
            // Gives the engine time to take over the default before it is queried.
            Thread.Sleep(2500);

            // First check: the engine has made the pass-through the default device.
            var defaultNow = new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            Line("1 engine owns default: " + (defaultNow.ID == sink.ID));   // pass-through = default

            var tone = Path.Combine(Path.GetTempPath(), "soundmanager-selftest.wav");
            WriteTone(tone);
            // Start only the process - don't wait for its window (powershell.exe is a console
            // host, its main window appears late or never; MainWindowHandle would stall here).
            player = Process.Start(new ProcessStartInfo("powershell.exe",
                $"-NoProfile -WindowStyle Hidden -Command \"$p = New-Object System.Media.SoundPlayer '{tone.Replace("'", "''")}'; $p.PlayLooping(); Start-Sleep 60\"")
            { UseShellExecute = false, CreateNoWindow = true });
            Thread.Sleep(4500);

            const string key = "powershell.exe";
            // OwnPeak reads this process's own sessions, because the engine's output is played
            // from here and not from powershell.exe.
            float heardBefore = OwnPeak(defAtStart);
            Line($"2 new app -> mode {AppMode(engine, key)}, plays into pass-through: {HasSession(sink, player.Id)}, " +
                       $"heard on real device (peak): {heardBefore:F4}");
            Line($"  spectrum (32 bands): {(lastSpectrum == null ? "none" : string.Join(" ", lastSpectrum))}");

            // EQ: +12 dB / -12 dB at 250 Hz must show in the spectrum within ~0.4 s without a reset.
            int flatRef = SpectrumPeak();
            // Band 3 is the band the test tone sits in (see WriteTone).
            engine.EditApp(key, r => { r.EqOn = true; r.Eq[3] = 12; });
            Thread.Sleep(800);
            int boosted = SpectrumPeak();
            engine.EditApp(key, r => r.Eq[3] = -12);
            Thread.Sleep(800);
            int cut = SpectrumPeak();
            // Both steps must move the peak by at least 15, e.g. flat 40, boosted 58, cut 22 gives
            // OK; boosted 50 fails.
            Line($"3 live EQ at 250 Hz -> flat {flatRef}, +12 dB {boosted}, -12 dB {cut}" +
                       (boosted - flatRef >= 15 && flatRef - cut >= 15 ? "  OK" : "  FAIL"));
            // EQ is switched off so the routing and gap checks run on the flat signal.
            engine.EditApp(key, r => r.EqOn = false);

            if (other != null)
            {
                // Replaces all routes with the second device only, so step 4 expects signal there
                // and little on the first device.
                engine.EditApp(key, r => { r.Routes.Clear(); r.Routes.Add(new Route { DeviceId = other.ID }); });
                Thread.Sleep(1500);
                Line($"4 live move to second device -> peak there {OwnPeak(other):F4}, on first {OwnPeak(defAtStart):F4}");
                // Adds the first device back at gain 0.5, so its peak should read about half of
                // the second device's.
                engine.EditApp(key, r => r.Routes.Add(new Route { DeviceId = defAtStart.ID, Gain = 0.5f }));
                Thread.Sleep(1500);
                Line($"5 both devices -> second {OwnPeak(other):F4}, first at half level {OwnPeak(defAtStart):F4}");
                engine.EditApp(key, r => r.Routes.Clear());
                Thread.Sleep(1200);
            }
            // Gapless-stream check: a steady app tone must reach the level messages every
            // 100 ms without a gap.
            string before = engine.GlitchReport();
            int checks = 0, gaps = 0;
            lastSpectrum = null;
            // 150 slices of 100 ms; a slice counts as a gap when no spectrum for the app arrived
            // during it.
            for (int i = 0; i < 150; i++)   // 15 s
            {
                lastSpectrum = null;
                Thread.Sleep(100);
                checks++;
                if (lastSpectrum == null) gaps++;
            }
            Line($"6 steady stream for 15 s -> {gaps} gaps in {checks} checks, level messages total {levelMsgs}");
            Line($"  glitch counters before: {before}");
            Line($"  glitch counters after:  {engine.GlitchReport()}");

            // Leave the default exactly as it was (default-tracking = pass-through here).
            engine.Dispose(); engine = null;
            // Waits before reading the default so the restore done by Dispose has time to take
            // effect.
            Thread.Sleep(800);
            var final = new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            Line($"7 default restored on exit: {final.ID == defAtStart.ID}");
            Line("DONE");
            return 0;
        }
        catch (Exception ex) { Line("FAIL " + ex); return 1; }
        finally
        {
            // On the success path engine is already null here, so it is disposed only once.
            try { player?.Kill(); } catch { }
            engine?.Dispose();
            try
            {
                // If still flipped (crash path), put it back explicitly.
                Thread.Sleep(300);
                // The default is set back only if it still differs from the one recorded at the
                // start.
                if (defAtStart != null && new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).ID != defAtStart.ID)
                    AppRouting.SetDefaultDevice(defAtStart.ID);
            }
            catch { }
        }
    }

    static void WriteTone(string path)
    {
        const int sr = 48000; const int seconds = 2;
        // 48000 frames/s × 2 s × 4 bytes per frame (2 channels × 2 bytes) = 384000 data bytes.
        const int bytes = sr * seconds * 4;   // 16-bit stereo
        using var bw = new BinaryWriter(File.Create(path));
        // The RIFF size covers everything after its own field: 36 header bytes plus the data.
        bw.Write(Encoding.ASCII.GetBytes("RIFF")); bw.Write(36 + bytes);
        bw.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); bw.Write(16);
        // PCM format 1, 2 channels, sample rate, byte rate sr*4, block align 4, 16 bits per
        // sample.
        bw.Write((short)1); bw.Write((short)2); bw.Write(sr); bw.Write(sr * 4); bw.Write((short)4); bw.Write((short)16);
        bw.Write(Encoding.ASCII.GetBytes("data")); bw.Write(bytes);
        for (int i = 0; i < sr * seconds; i++)
        {
            // Amplitude 500 of 32767 is about -36 dBFS, so a +12 dB boost (about ×4, peak ≈ 2000)
            // stays far from clipping.
            short s = (short)(Math.Sin(2 * Math.PI * 250 * i / sr) * 500);   // 250 Hz = EQ band 3
            bw.Write(s); bw.Write(s);
        }
    }

    /// <summary>
    /// Looks up the app with this key in the engine's state JSON and returns its mode string. It
    /// returns "(no state)" if there is no state yet and "(missing)" if the app is not listed.
    /// </summary>
    static string AppMode(AudioEngine e, string key)
    {
        if (e.StateJson == null) return "(no state)";
        using var doc = JsonDocument.Parse(e.StateJson);
        foreach (var a in doc.RootElement.GetProperty("apps").EnumerateArray())
            if (a.GetProperty("key").GetString() == key) return a.GetProperty("mode").GetString()!;
        return "(missing)";
    }

    /// <summary>
    /// True only for a session of that process id that is currently active on the device; inactive
    /// sessions do not count.
    /// </summary>
    static bool HasSession(MMDevice d, int pid)
    {
        var mgr = d.AudioSessionManager; mgr.RefreshSessions();
        var sessions = mgr.Sessions;
        for (int i = 0; i < sessions.Count; i++)
            if ((int)sessions[i].GetProcessID == pid && sessions[i].State == NAudio.CoreAudioApi.Interfaces.AudioSessionState.AudioSessionStateActive) return true;
        return false;
    }

    /// <summary>
    /// Samples the master peak of this process's sessions on the device 10 times, 30 ms apart, and
    /// keeps the maximum. The session list is read once before polling, so sessions created during
    /// the 300 ms are not seen.
    /// </summary>
    static float OwnPeak(MMDevice d)
    {
        var mgr = d.AudioSessionManager; mgr.RefreshSessions();
        var sessions = mgr.Sessions;
        float peak = 0f;
        for (int attempt = 0; attempt < 10; attempt++)
        {
            for (int i = 0; i < sessions.Count; i++)
                if ((int)sessions[i].GetProcessID == Environment.ProcessId)
                    peak = Math.Max(peak, sessions[i].AudioMeterInformation.MasterPeakValue);
            Thread.Sleep(30);
        }
        return peak;
    }
}
