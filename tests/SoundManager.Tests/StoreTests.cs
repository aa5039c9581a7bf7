/*
 * Round-trips the configuration through Store.Load and Store.Save in the shared Store.Dir,
 * covering the defaults, persistence, a corrupt file and the repair of bad values. Reset runs
 * first in each test, so no earlier config.json or .kaputt copy leaks in.
 */
using SoundManager.Core;
using Xunit;

namespace SoundManager.Tests;

public class StoreTests
{
    static string ConfigFile => Path.Combine(Store.Dir, "config.json");

    static void Reset()
    {
        Directory.CreateDirectory(Store.Dir);
        // File.Delete does nothing for a missing file, so Reset also works on a clean directory.
        foreach (var f in new[] { ConfigFile, ConfigFile + ".kaputt" }) File.Delete(f);
    }

    [Fact]
    public void NoFileGivesTheDefaultProfiles()
    {
        Reset();
        var c = Store.Load();
        Assert.Equal(new[] { "Gaming", "Arbeit", "Musik", "Nacht" }, c.Profiles.Select(p => p.Name));
        // Without a file, the first default profile is active and holds the first hotkey.
        Assert.Equal(c.Profiles[0].Id, c.ActiveProfileId);
        Assert.Equal("Ctrl+Alt+1", c.Profiles[0].Hotkey);
        Assert.Equal("auto", c.Settings.Language);
    }

    [Fact]
    public void SavedSettingsComeBack()
    {
        Reset();
        var c = Store.Load();
        c.Settings.DuckLevel = 0.5f;
        c.ActiveProfileId = c.Profiles[2].Id;
        c.Active!.Apps["Game.exe"] = new AppRule { Volume = 0.4f, Routes = { new Route { DeviceId = "d1", Gain = 0.7f } } };
        Store.Save(c);

        var back = Store.Load();
        Assert.Equal(0.5f, back.Settings.DuckLevel);
        Assert.Equal("Musik", back.Active!.Name);
        // App keys are looked up without regard to case after loading.
        Assert.Equal(0.7f, back.Active.Apps["game.exe"].Routes[0].Gain);
    }

    [Fact]
    public void CorruptFileIsKeptAsKaputt()
    {
        Reset();
        File.WriteAllText(ConfigFile, "{ not json");
        var c = Store.Load();
        Assert.Equal(4, c.Profiles.Count);
        // The unreadable text is kept unchanged, while the defaults replace it in memory.
        Assert.Equal("{ not json", File.ReadAllText(ConfigFile + ".kaputt"));
    }

    [Fact]
    public void LoadRepairsValues()
    {
        Reset();
        // Each value here is malformed or out of range: an unsupported language, a null fallback,
        // an unknown mic mode, a gain above the 24 dB that Load allows, a two-entry mic EQ, an
        // empty device id, and a three-band app EQ with null routes.
        File.WriteAllText(ConfigFile, """
        {
          "settings": { "language": "fr", "fallback": null,
                        "mic": { "mode": "shout", "gainDb": 30, "eqGains": [1, 2], "deviceId": "" } },
          "profiles": [ { "id": "p1", "name": "Eins", "apps": { "App.exe": { "eq": [1, 2, 3], "routes": null } } } ],
          "activeProfileId": "gone"
        }
        """);
        var c = Store.Load();
        Assert.Equal("auto", c.Settings.Language);
        Assert.NotNull(c.Settings.Fallback);
        Assert.Equal("open", c.Settings.Mic.Mode);
        Assert.Equal(24, c.Settings.Mic.GainDb);
        Assert.Equal(10, c.Settings.Mic.EqGains.Length);
        Assert.Null(c.Settings.Mic.DeviceId);
        // An unknown active id falls back to the first profile, and no defaults are added.
        Assert.Equal("p1", c.Active!.Id);
        Assert.Single(c.Profiles);
        var rule = c.Profiles[0].Apps["app.exe"];
        // A wrong-length EQ is reset to ten zeros rather than padded, so the three given bands are
        // lost.
        Assert.Equal(new float[10], rule.Eq);
        Assert.Empty(rule.Routes);
    }
}
