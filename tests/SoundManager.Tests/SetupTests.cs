/*
 * Checks the installer's embedded payload.zip, Install into a folder and as an update, how
 * ExtractFolder handles entry paths, Uninstall with and without settings, and the chime's WAV
 * header.
 */
using System.IO.Compression;
using SoundManager.Core;
using SoundManager.Ui;
using Xunit;

namespace SoundManager.Tests;

public class SetupTests
{
    [Fact]
    public void PayloadHoldsTheInterfaceAndThePlugin()
    {
        Assert.True(Setup.HasPayload);
        using var zip = new ZipArchive(typeof(Setup).Assembly.GetManifestResourceStream("payload.zip")!);
        Assert.Contains(zip.Entries, e => e.FullName == "wwwroot/index.html");
        Assert.Contains(zip.Entries, e => e.FullName == "streamdeck/manifest.json");
    }

    [Fact]
    public void InstallToFolderUnpacksTheInterface()
    {
        var dir = TestSetup.TempDir();
        // A file the new bundle does not carry must not linger.
        Directory.CreateDirectory(Path.Combine(dir, "wwwroot"));
        File.WriteAllText(Path.Combine(dir, "wwwroot", "old.js"), "");
        // With Integrate off, only the folder is written; old.js checks that the interface folder
        // is replaced, not merged.
        Setup.Install(new Setup.Options { Dir = dir, Integrate = false }, (_, _) => { });

        Assert.True(File.Exists(Path.Combine(dir, "SoundManager.exe")));
        Assert.True(File.Exists(Path.Combine(dir, "wwwroot", "index.html")));
        Assert.False(File.Exists(Path.Combine(dir, "wwwroot", "old.js")));
        // The plugin only goes to Stream Deck, never into the install folder.
        Assert.False(Directory.Exists(Path.Combine(dir, "streamdeck")));
    }

    [Fact]
    public void UpdateLeavesSettingsAlone()
    {
        var dir = TestSetup.TempDir();
        var config = Path.Combine(Store.Dir, "config.json");
        File.Delete(config);
        // Integrate stays at its default, true; an update must turn it off.
        Setup.Install(new Setup.Options { Dir = dir, Update = true }, (_, _) => { });
        Assert.True(File.Exists(Path.Combine(dir, "wwwroot", "index.html")));
        // The config was deleted first, so its absence shows that an update writes no settings.
        Assert.False(File.Exists(config));
    }

    [Fact]
    public void ExtractFolderKeepsClimbingEntriesOut()
    {
        var root = TestSetup.TempDir();
        var dest = Path.Combine(root, "wwwroot");
        // The writer leaves the stream open, so it can be rewound and reopened for reading below.
        var ms = new MemoryStream();
        using (var w = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var name in new[] { "wwwroot/a/ok.txt", "wwwroot/../evil.txt", "wwwroot2/sibling.txt" })
                using (var s = new StreamWriter(w.CreateEntry(name).Open())) s.Write(name);
        ms.Position = 0;
        using var zip = new ZipArchive(ms);
        TestSetup.ExtractFolder(zip, "wwwroot/", dest);

        Assert.True(File.Exists(Path.Combine(dest, "a", "ok.txt")));
        Assert.False(File.Exists(Path.Combine(root, "evil.txt")));
        // Only "a" exists under dest, so neither the climbing entry nor the sibling entry was
        // written there.
        Assert.Equal(new[] { "a" }, Directory.GetFileSystemEntries(dest).Select(Path.GetFileName));
    }

    [Fact]
    public void UninstallKeepsOrRemovesSettings()
    {
        Directory.CreateDirectory(Store.Dir);
        Store.Save(Store.Load());
        Setup.Uninstall(keepSettings: true, (_, _) => { });
        Assert.True(File.Exists(Path.Combine(Store.Dir, "config.json")));
        Setup.Uninstall(keepSettings: false, (_, _) => { });
        Assert.False(Directory.Exists(Store.Dir));
        // Store.Dir is process-wide, so it is recreated for the tests that follow.
        Directory.CreateDirectory(Store.Dir);
    }

    [Fact]
    public void ChimeIsAShortStereoWave()
    {
        var wav = Chime.Wav;
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        // The RIFF size field counts everything after the first eight bytes.
        Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
        // 44.1 kHz, two channels, 16 bit: three quarters of a second.
        Assert.Equal(44100 * 3 / 4 * 4, BitConverter.ToInt32(wav, 40));
        // The property hands back the same array on each read.
        Assert.Same(wav, Chime.Wav);
    }
}
