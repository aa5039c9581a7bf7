using System.Diagnostics;
using System.IO;
using SoundManager.Audio;
using SoundManager.Core;

namespace SoundManager;

static class Program
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    static extern IntPtr GetCurrentProcess();

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    static extern bool TerminateProcess(IntPtr process, uint code);

    [STAThread]
    static int Main(string[] args)
    {
        if (args.Contains("--selftest"))
        {
            Directory.CreateDirectory(Store.Dir);
            int code = 1;
            // The test runs on its own MTA thread because Main is marked STA. code stays 1 unless
            // Run returns, and it is read only after Join.
            var runner = new Thread(() => code = SelfTest.Run(Path.Combine(Store.Dir, "selftest.log")));
            runner.SetApartmentState(ApartmentState.MTA);
            runner.Start();
            runner.Join();
            return code;
        }
        // Crash guard mode: when run from the install dir with --guard <pid>, first wait
        // for the running instance to quit (so it can save its state while the volumes are
        // still restored), then clean up. Runs before AcquireSingleInstance on purpose -
        // the mutex would otherwise make it bail out immediately.
        {
            int gi = Array.IndexOf(args, "--guard");
            if (gi >= 0 && gi + 1 < args.Length && int.TryParse(args[gi + 1], out int guardPid))
            {
                try { Process.GetProcessById(guardPid).WaitForExit(); } catch { }
                // Gives a relaunched instance time to start and create its mutex before the check
                // below.
                Thread.Sleep(1500);
                // If a new instance is already running, its startup has taken over the routing;
                // cleaning up now would tear routes away from a healthy instance.
                if (!Mutex.TryOpenExisting(Store.Instance + ".SingleInstance", out _))
                    AudioEngine.RestoreFromFile();
                return 0;
            }
        }

        int ii = Array.IndexOf(args, "--install-to");
        if (ii >= 0 && ii + 1 < args.Length)
        {
            try
            {
                // This mode shows no window. Progress is ignored, and any failure is written to a
                // file in the temp folder with exit code 1.
                Setup.Install(new Setup.Options { Dir = args[ii + 1], Integrate = false }, (f, s) => { });
                return 0;
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "soundmanager-install-error.txt"), ex.ToString());
                return 1;
            }
        }
        if (args.Contains("--update"))
        {
            // Wait until the running instance (if it came from the old copy) has released its
            // files; Setup then skips the locked tray icon instead of failing on it.
            for (int i = 0; i < 60 && Mutex.TryOpenExisting(Store.Instance + ".SingleInstance", out var busy); i++)
            { busy.Dispose(); Thread.Sleep(250); }
            int code = 0;
            try { Setup.Install(new Setup.Options { Update = true }, (f, s) => { }); }
            catch (Exception ex)
            {
                code = 1;
                try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "soundmanager-update-error.txt"), ex.ToString()); } catch { }
            }
            // Always relaunch - if the update failed, the old version should still run.
            try { Process.Start(new ProcessStartInfo(Setup.InstalledExe) { UseShellExecute = false }); } catch { }
            return code;
        }
        // HardExit ends the process through TerminateProcess as soon as the window closes, so
        // nothing runs after Run returns.
        if (args.Contains("--uninstall"))
            return HardExit(new System.Windows.Application().Run(new SetupWindow(uninstall: true)));

        if (!Setup.IsInstalledLayout)
            // Running from an extracted/downloaded copy: don't touch sessions from outside
            // the app - offer to install (or point at an installed copy).
            return HardExit(new System.Windows.Application().Run(new SetupWindow(uninstall: false)));

        // Single instance: never two apps moving streams; a second launch asks the running
        // one to show its window.
        Mutex? single = AcquireSingleInstance();
        if (single == null) return 0;
        AudioEngine.RestoreFromFile();   // only the winning process restores defaults
        int exitCode = new App(args.Contains("--minimized")).Run();
        // Runs after the app's message loop ends and before the hard exit, which skips all further
        // shutdown.
        AudioEngine.EmergencyRestore();
        // Keeps the mutex object reachable through Run. If it were collected earlier, its handle
        // could be released and a second launch would become the owner.
        GC.KeepAlive(single);
        return HardExit(exitCode);
    }

    /// <summary>
    /// Become the running instance. If one exists, ask it to show; only if it doesn't answer
    /// in time (stuck on a device/COM call) end it and take over. Persistent named events -
    /// a second launch of the installed process must be able to reach the first one.
    /// </summary>
    static Mutex? AcquireSingleInstance()
    {
        var mine = new Mutex(true, Store.Instance + ".SingleInstance", out bool owned);
        if (owned) return mine;

        using (var show = new EventWaitHandle(false, EventResetMode.AutoReset, Store.Instance + ".Show"))
        using (var shown = new EventWaitHandle(false, EventResetMode.AutoReset, Store.Instance + ".Shown"))
        {
            // The named events outlive single runs, so any leftover signal is cleared before
            // asking.
            shown.Reset();
            show.Set();
            if (shown.WaitOne(4000)) { mine.Dispose(); return null; }
            // Withdraws an unanswered request so the auto-reset event does not stay signalled for
            // a later waiter.
            show.Reset();
        }

        // Waits up to 8 s for the other instance to release the mutex on its own.
        if (Take(mine, 8000))
            return mine;
        // Nobody showed. Take the mutex, or if an unresponsive instance of the same
        // executable still sits on it, end that one: no second instance.
        string image = Environment.ProcessPath!;
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(image)))
        {
            try
            {
                // Only processes running this exact executable path are ended, and never this one.
                // Reading MainModule of a foreign process can throw, which skips that process.
                if (p.Id == Environment.ProcessId || p.MainModule?.FileName is not { } f
                    || !(f.Equals(image, StringComparison.OrdinalIgnoreCase))) continue;
                p.Kill();
                p.WaitForExit(3000);
            }
            catch { }
        }
        // After a kill the mutex is normally abandoned, which Take counts as owned.
        if (Take(mine, 4000))
            return mine;
        mine.Dispose();
        return null;
    }

    static bool Take(Mutex m, int ms)
    {
        try { return m.WaitOne(ms); }
        catch (AbandonedMutexException) { return true; }   // previous instance died without releasing
    }

    static int HardExit(int code)
    {
        // TerminateProcess on the own process does not return; the return only satisfies the
        // signature.
        TerminateProcess(GetCurrentProcess(), (uint)code);
        return code;
    }
}
