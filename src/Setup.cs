/*
 * Installs, updates and uninstalls the app for the current user, with no elevation needed. Install
 * copies the running executable into the target folder, then unpacks the embedded payload.zip:
 * "wwwroot/" goes to the UI folder, and "streamdeck/" goes to the plugin folder when a plugin
 * directory exists. With Integrate set, it also writes shortcuts, the per-user uninstall entry and
 * the autostart and sink settings. Uninstall reverses these steps but leaves the install folder
 * itself to RemoveInstallDirLater, because the running copy cannot delete its own files.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Microsoft.Win32;
using SoundManager.Audio;
using SoundManager.Core;

namespace SoundManager;

internal static class Setup
{
    private const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SoundManager";

    internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string PluginFolder = "de.syrotor.soundmanager.sdPlugin";

    /// <summary>
    /// Choices passed to Install. The defaults are the per-user InstallDir, no desktop shortcut,
    /// and autostart, plugin and integration all on.
    /// </summary>
    public sealed class Options
    {
        public string Dir = InstallDir;
        public bool Desktop;
        public bool Autostart = true;
        public bool StreamDeck = true;
        public bool Integrate = true;

        /// <summary>Virtual output a new install should default to (null = keep).</summary>
        public string? SinkDeviceId;

        /// <summary>
        /// Auto-update run from the running install: files are already correct,
        /// so only the payload and registration are refreshed – no shortcuts,
        /// no autostart change, no sink change.
        /// </summary>
        public bool Update;
    }

    /// <summary>
    /// Per-user location under LocalApplicationData\Programs. It needs no admin rights and matches
    /// the HKCU uninstall entry.
    /// </summary>
    public static string InstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "SoundManager");

    public static string InstalledExe => Path.Combine(InstallDir, "SoundManager.exe");

    public static string StreamDeckPlugins => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Elgato", "StreamDeck", "Plugins");

    public static bool HasStreamDeck => Directory.Exists(StreamDeckPlugins);

    /// <summary>True when the app resides next to a deployed wwwroot (installed or portable-style).</summary>
    public static bool IsInstalledLayout =>
        Directory.Exists(Path.Combine(AppContext.BaseDirectory, "wwwroot"));

    /// <summary>True when this executable carries the UI bundle (single-file setup).</summary>
    public static bool HasPayload =>
        Assembly.GetExecutingAssembly().GetManifestResourceNames().Contains("payload.zip");

    public static string Version => Assembly.GetExecutingAssembly().GetName().Version
        ?.ToString(3) ?? "0.1.0";

    private static string StartMenuLink => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "SoundManager.lnk");

    private static string DesktopLink => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SoundManager.lnk");

    /// <summary>
    /// progress receives a fraction from 0 to 1 and a localized step label. Install needs the
    /// executing assembly to carry payload.zip; otherwise the null-forgiven stream throws.
    /// </summary>
    public static void Install(Options o, Action<double, string> progress)
    {
        progress(0.05, Lang.T("Bereite vor", "Preparing"));
        // An update touches only files and DisplayVersion, so every Integrate-guarded step below
        // is skipped, including stopping running copies.
        if (o.Update) o.Integrate = false;
        // Shut down a running copy first – otherwise its loaded files are locked.
        if (o.Integrate) StopRunning();
        Directory.CreateDirectory(o.Dir);

        progress(0.15, Lang.T("Kopiere SoundManager", "Copying SoundManager"));
        var exe = Path.Combine(o.Dir, "SoundManager.exe");
        // When the setup already runs from the target folder, CopyWithRetry returns without
        // copying.
        CopyWithRetry(Environment.ProcessPath!, exe);

        progress(0.45, Lang.T("Entpacke Oberfläche", "Unpacking the interface"));
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("payload.zip")!;
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        var wwwroot = Path.Combine(o.Dir, "wwwroot");
        // Deleting the whole UI folder first means files dropped from a newer payload do not
        // linger beside the fresh ones.
        if (Directory.Exists(wwwroot)) Directory.Delete(wwwroot, true);
        ExtractFolder(zip, "wwwroot/", wwwroot);

        if (o.Integrate && o.StreamDeck && HasStreamDeck)
        {
            progress(0.65, Lang.T("Richte Stream Deck ein", "Setting up Stream Deck"));
            var deckRunning = Process.GetProcessesByName("StreamDeck").FirstOrDefault();
            string? deckPath = null;
            // The executable path is read before the kill, since MainModule is no longer available
            // once the process has exited. Reading another process's modules can be denied, which
            // leaves deckPath null and skips the restart.
            try { deckPath = deckRunning?.MainModule?.FileName; } catch { /* no rights */ }
            if (deckRunning != null)
            {
                // Kill(true) ends the whole process tree so the plugin files it holds are released
                // before the old folder is deleted.
                try { deckRunning.Kill(true); deckRunning.WaitForExit(5000); }
                catch { /* best effort */ }
            }
            var dest = Path.Combine(StreamDeckPlugins, PluginFolder);
            try { if (Directory.Exists(dest)) Directory.Delete(dest, true); }
            catch { /* no rights */ }
            // If the delete above failed, the extraction overwrites files in place instead.
            ExtractFolder(zip, "streamdeck/", dest);
            if (deckPath != null)
            {
                try { Process.Start(new ProcessStartInfo(deckPath) { UseShellExecute = true }); }
                catch { /* best effort */ }
            }
        }

        if (o.Integrate)
        {
            progress(0.85, Lang.T("Lege Verknüpfungen an", "Creating shortcuts"));
            Shortcut(StartMenuLink, exe);
            if (o.Desktop) Shortcut(DesktopLink, exe);

            using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey)!)
            {
                k.SetValue("DisplayName", "SoundManager");
                k.SetValue("DisplayVersion", Version);
                k.SetValue("Publisher", "Syrotor");
                k.SetValue("DisplayIcon", exe);
                k.SetValue("InstallLocation", o.Dir);
                k.SetValue("UninstallString", $"\"{exe}\" --uninstall");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // Size is reported in KB for the executable alone. For example, 52,428,800 bytes
                // gives 51200.
                k.SetValue("EstimatedSize", (int)(new FileInfo(exe).Length / 1024), RegistryValueKind.DWord);
            }

            var cfg = Store.Load();
            cfg.Settings.Autostart = o.Autostart;
            // Three states: null keeps the stored sink, an empty string clears it to null, and any
            // other value replaces it.
            if (o.SinkDeviceId != null)
                cfg.Settings.SinkDeviceId = o.SinkDeviceId.Length == 0 ? null : o.SinkDeviceId;
            Store.Save(cfg);
        }

        // Updates only refresh the version shown in the uninstall list. A missing key, meaning
        // integration never ran, leaves k null and nothing is written.
        if (o.Update)
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(UninstallKey, true);
                k?.SetValue("DisplayVersion", Version);
            }
            catch { /* cosmetic */ }
        }

        progress(1, Lang.T("Fertig", "Done"));
    }

    /// <summary>
    /// The install folder survives this method. Settings are removed only when keepSettings is
    /// false, and each step swallows its own failure so later steps still run.
    /// </summary>
    public static void Uninstall(bool keepSettings, Action<double, string> progress)
    {
        progress(0.1, Lang.T("Beende SoundManager", "Closing SoundManager"));
        StopRunning();

        progress(0.4, Lang.T("Entferne Verknüpfungen", "Removing shortcuts"));
        try { File.Delete(StartMenuLink); File.Delete(DesktopLink); }
        catch { /* already gone */ }
        try { Autostart.Remove(); } catch { /* best effort */ }
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); }
        catch { /* best effort */ }

        progress(0.6, Lang.T("Entferne Stream-Deck-Plugin", "Removing the Stream Deck plugin"));
        try
        {
            var dir = Path.Combine(StreamDeckPlugins, PluginFolder);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch { /* best effort */ }

        if (!keepSettings)
        {
            progress(0.8, Lang.T("Entferne Einstellungen", "Removing settings"));
            try { Directory.Delete(Store.Dir, true); }
            catch { /* best effort */ }
        }

        progress(1, Lang.T("Fertig", "Done"));
    }

    /// <summary>
    /// The executing copy cannot delete its own files. When it runs from the
    /// install folder, a delayed shell command removes that folder after exit.
    /// </summary>
    public static void RemoveInstallDirLater()
    {
        // BaseDirectory ends with a separator, while InstallDir does not. Trimming it lets the
        // case-insensitive comparison match, and any other location, such as a portable copy, is
        // left untouched.
        var dir = AppContext.BaseDirectory.TrimEnd('\\');
        if (!string.Equals(dir, InstallDir, StringComparison.OrdinalIgnoreCase)) return;
        // cmd waits until this process is gone, then removes the folder.
        Process.Start(new ProcessStartInfo("cmd.exe",
            $"/c timeout /t 2 /nobreak >nul & rmdir /s /q \"{dir}\"")
        { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
    }

    /// <summary>
    /// Kills every other SoundManager process but never the current one, waiting up to 4 seconds
    /// for each.
    /// </summary>
    private static void StopRunning()
    {
        foreach (var p in Process.GetProcessesByName("SoundManager")
                     .Where(p => p.Id != Environment.ProcessId))
        {
            try { p.Kill(); p.WaitForExit(4000); } catch { /* best effort */ }
        }
        // A crashed previous run may have left a frozen default-device in the registry.
        AudioEngine.RestoreFromFile();
    }

    /// <summary>The OS can still hold the file for a moment after WaitForExit.</summary>
    private static void CopyWithRetry(string from, string to)
    {
        // Copying a file onto itself would fail. This case occurs when the installed exe runs the
        // install, as with an update.
        if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase)) return;
        // Makes at most 11 attempts, 300 ms apart. On the last attempt the filter no longer
        // catches, so the final exception reaches the caller.
        for (var i = 0; ; i++)
        {
            try { File.Copy(from, to, true); return; }
            catch when (i < 10) { Thread.Sleep(300); }
        }
    }

    /// <summary>
    /// Extracts only file entries under prefix and strips the prefix, so "wwwroot/css/a.css" lands
    /// at dest\css\a.css. Directory entries ending in "/" are skipped because folders are created
    /// on demand.
    /// </summary>
    private static void ExtractFolder(ZipArchive zip, string prefix, string dest)
    {
        var root = Path.GetFullPath(dest) + Path.DirectorySeparatorChar;
        foreach (var entry in zip.Entries.Where(e =>
                     e.FullName.StartsWith(prefix) && !e.FullName.EndsWith("/")))
        {
            var target = Path.GetFullPath(Path.Combine(dest, entry.FullName[prefix.Length..]));
            // An entry such as "wwwroot/../x" resolves outside dest and is skipped. The trailing
            // separator on root keeps a sibling like "dest2" from matching.
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, true);
        }
    }

    private static void Shortcut(string link, string target)
    {
        try
        {
            // WScript.Shell COM keeps the installer free of P/Invoke COM plumbing.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            dynamic sc = shell.CreateShortcut(link);
            sc.TargetPath = target;
            // The working directory is set to the exe's folder so relative paths resolve next to
            // the executable.
            sc.WorkingDirectory = Path.GetDirectoryName(target);
            sc.Description = "SoundManager";
            sc.Save();
        }
        catch { /* shortcut is a convenience */ }
    }
}
