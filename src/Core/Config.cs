/*
 * Holds the settings model that is saved to disk: per-app routes and effects grouped into
 * profiles, automations, microphone processing and general app settings. Store reads and writes
 * the whole model as indented camelCase JSON, leaving out null values. Load sets defaults for any
 * unreadable or empty file, fills in nulls, clamps the microphone values, adds starter profiles
 * when there are none and rebuilds each app dictionary. Save writes a temporary file and then
 * moves it over the real one. Lang picks German or English, and T returns the text for that
 * language.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoundManager.Core;

public sealed class Route
{
    public string? DeviceId { get; set; }
    public string? DeviceName { get; set; }
    public float Gain { get; set; } = 1f;
    public int DelayMs { get; set; }
}

public sealed class AppRule
{
    public string? Name { get; set; }
    public List<Route> Routes { get; set; } = new();
    public float? Volume { get; set; }
    public bool? Mute { get; set; }
    public float[] Eq { get; set; } = new float[10];
    public bool EqOn { get; set; }
    public float Preamp { get; set; }
    public float Balance { get; set; }
    public bool Mono { get; set; }
    public bool Night { get; set; }
    public bool Level { get; set; }
    public bool Duck { get; set; }
    public bool Voice { get; set; }

    /// <summary>
    /// True when the rule needs more than plain routing: more than one route, EQ, mono, night,
    /// level, balance off centre by more than 0.01, or any route whose gain is not within 0.01 of 1
    /// or whose delay is not zero. Volume, Mute, Preamp, Duck and Voice do not count. For example,
    /// one route with Gain 1.005 and no delay gives false, and Gain 0.98 gives true.
    /// </summary>
    [JsonIgnore] public bool NeedsProcessing
        => Routes.Count > 1 || EqOn || Mono || Night || Level || Math.Abs(Balance) > .01f
           || Routes.Any(r => Math.Abs(r.Gain - 1f) > .01f || r.DelayMs != 0);
}

public sealed class Profile
{
    /// <summary>
    /// The first 8 hex characters of a new GUID in "N" form, so each new Profile gets its own short
    /// id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "Profil";
    public string? Hotkey { get; set; }
    public string? GlobalDeviceId { get; set; }
    public string? GlobalDeviceName { get; set; }
    /// <summary>
    /// The comparer set here is lost when the JSON is read, so Load rebuilds the dictionary with
    /// OrdinalIgnoreCase.
    /// </summary>
    public Dictionary<string, AppRule> Apps { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class Automation
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public bool On { get; set; } = true;
    public string Kind { get; set; } = "device";
    public string? Match { get; set; }
    public string? MatchName { get; set; }
    public string? ProfileId { get; set; }
}

public sealed class MicSettings
{
    public string? DeviceId { get; set; }
    public string Mode { get; set; } = "open";  // open | ptt | ptm
    public int TalkKey { get; set; }
    public string? TalkKeyName { get; set; }
    public string? MuteHotkey { get; set; }

    public string Preset { get; set; } = "off";
    public float GainDb { get; set; }
    public bool Hpf { get; set; }
    public float HpfHz { get; set; } = 90f;
    public bool Denoise { get; set; }
    public float DenoiseDb { get; set; } = 15f;
    public bool Gate { get; set; }
    public float GateOpenDb { get; set; } = -40f;
    public float GateHoldMs { get; set; } = 150f;
    public float GateReleaseMs { get; set; } = 200f;
    public bool Eq { get; set; }
    public float[] EqGains { get; set; } = new float[10];  // dB per band, clamped to ±12
    public bool Comp { get; set; }
    public float CompThresholdDb { get; set; } = -18f;
    public float CompRatio { get; set; } = 4f;
    public float CompAttackMs { get; set; } = 6f;
    public float CompReleaseMs { get; set; } = 60f;
    public float CompMakeupDb { get; set; } = 3f;
    public bool DeEss { get; set; }
    public float DeEssDb { get; set; } = 6f;
    public bool Agc { get; set; }
    public float AgcTargetDb { get; set; } = -20f;
    public bool Limiter { get; set; } = true;
    public float LimiterDb { get; set; } = -3f;

    // Monitoring listens to your own voice; the default stays off until the user turns it on.
    public bool Monitor { get; set; }
    public string? MonitorDeviceId { get; set; }
    public float MonitorVolume { get; set; } = 0.8f;
    public string? OutputDeviceId { get; set; }

    /// <summary>
    /// Brings loaded values back into range. Any unknown Mode becomes "open", an EQ array that is
    /// null or not 10 long is replaced with zeros, each number is clamped, and empty device ids and
    /// the mute hotkey become null. For example, CompRatio 0 becomes 1 and HpfHz 500 becomes 250.
    /// </summary>
    public void Clamp()
    {
        if (Mode != "ptt" && Mode != "ptm") Mode = "open";
        if (EqGains == null || EqGains.Length != 10) EqGains = new float[10];
        for (var i = 0; i < 10; i++) EqGains[i] = Math.Clamp(EqGains[i], -12, 12);
        GainDb = Math.Clamp(GainDb, -12, 24);
        HpfHz = Math.Clamp(HpfHz, 40, 250);
        DenoiseDb = Math.Clamp(DenoiseDb, 3, 30);
        GateOpenDb = Math.Clamp(GateOpenDb, -70, -10);
        GateHoldMs = Math.Clamp(GateHoldMs, 0, 1000);
        GateReleaseMs = Math.Clamp(GateReleaseMs, 20, 1000);
        CompThresholdDb = Math.Clamp(CompThresholdDb, -50, 0);
        CompRatio = Math.Clamp(CompRatio, 1, 20);
        CompAttackMs = Math.Clamp(CompAttackMs, 0.5f, 100);
        CompReleaseMs = Math.Clamp(CompReleaseMs, 10, 1000);
        CompMakeupDb = Math.Clamp(CompMakeupDb, 0, 18);
        DeEssDb = Math.Clamp(DeEssDb, 1, 12);
        AgcTargetDb = Math.Clamp(AgcTargetDb, -30, -10);
        LimiterDb = Math.Clamp(LimiterDb, -12, 0);
        MonitorVolume = Math.Clamp(MonitorVolume, 0, 1.5f);
        if (string.IsNullOrEmpty(DeviceId)) DeviceId = null;
        if (string.IsNullOrEmpty(MonitorDeviceId)) MonitorDeviceId = null;
        if (string.IsNullOrEmpty(OutputDeviceId)) OutputDeviceId = null;
        if (string.IsNullOrEmpty(MuteHotkey)) MuteHotkey = null;
    }
}

public sealed class Settings
{
    public bool Autostart { get; set; } = true;
    public bool PillOn { get; set; } = true;
    public double PillSeconds { get; set; } = 2;
    public bool SwitchSound { get; set; } = true;
    public bool OwnVolumeOsd { get; set; } = true;
    public string? SinkDeviceId { get; set; }
    public List<string> Fallback { get; set; } = new();
    public string OverlayHotkey { get; set; } = "Ctrl+Alt+S";
    public List<string> Stuck { get; set; } = new();
    public float DuckLevel { get; set; } = 0.3f;
    public string Language { get; set; } = "auto";     // auto | de | en

    public MicSettings Mic { get; set; } = new();
    public bool StartMinimized { get; set; } = true;
    public bool TourDone { get; set; }
}

public static class Lang
{
    /// <summary>
    /// Follows the OS UI language until Use is called.
    /// </summary>
    public static string Current { get; private set; } = Resolve(null);

    /// <summary>
    /// Keeps "de" or "en" as given. Anything else, including "auto" or null, uses "de" only when
    /// the UI culture's two-letter code is "de", and "en" otherwise.
    /// </summary>
    public static string Resolve(string? setting)
        => setting is "de" or "en" ? setting
           : (System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "de" : "en");

    public static void Use(string? setting) => Current = Resolve(setting);

    /// <summary>
    /// Returns the English text only when Current is "en"; in every other case it returns the
    /// German text.
    /// </summary>
    public static string T(string de, string en) => Current == "en" ? en : de;
}

public sealed class Config
{
    public int Version { get; set; } = 1;
    public Settings Settings { get; set; } = new();
    public List<Profile> Profiles { get; set; } = new();
    public List<Automation> Automations { get; set; } = new();
    public string? ActiveProfileId { get; set; }
    /// <summary>
    /// The profile whose Id matches ActiveProfileId, or else the first profile; it is null only
    /// when Profiles is empty.
    /// </summary>
    [JsonIgnore] public Profile? Active => Profiles.FirstOrDefault(p => p.Id == ActiveProfileId) ?? Profiles.FirstOrDefault();
}

public static class Store
{
    // Sandbox so that taking screenshots and experimenting doesn't touch the real configuration.
    public static readonly bool Sandbox = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SOUNDMANAGER_DIR"));
    /// <summary>
    /// A non-empty SOUNDMANAGER_DIR points storage there; otherwise it goes to a SoundManager
    /// folder under the roaming application data.
    /// </summary>
    public static readonly string Dir = Sandbox ? Environment.GetEnvironmentVariable("SOUNDMANAGER_DIR")!
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoundManager");
    public static readonly string Instance = Sandbox ? "SoundManager.Sandbox" : "SoundManager";
    private static readonly string FilePath = Path.Combine(Dir, "config.json");
    /// <summary>
    /// Null values are not written, so a missing key reads back as null, and Load then fills it in
    /// where needed.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
    /// <summary>
    /// Makes Save calls run one at a time; Load takes no lock.
    /// </summary>
    private static readonly object gate = new();

    public static Config Load()
    {
        Config c;
        try
        {
            // A missing file, or a file holding the JSON literal null, gives a new Config with
            // defaults.
            c = File.Exists(FilePath) ? JsonSerializer.Deserialize<Config>(File.ReadAllText(FilePath), Json) ?? new() : new();
        }
        catch
        {
            // Keep a copy of a corrupt file next to the configuration.
            try { File.Copy(FilePath, FilePath + ".kaputt", overwrite: true); } catch { }
            // An unreadable file is copied to config.json.kaputt, which replaces any earlier copy,
            // and defaults are used. A failed copy is ignored, and the next Save writes over the
            // broken file.
            c = new();
        }

        // Fill gaps after a version upgrade.
        c.Settings ??= new();
        // An explicit null in the JSON overrides the initialisers, so every nested collection is
        // set again here.
        c.Settings.Fallback ??= new();
        c.Settings.Stuck ??= new();
        c.Settings.Mic ??= new();
        c.Settings.Mic.Clamp();
        // Any value other than "de" or "en" becomes "auto", which Lang.Resolve turns into the OS
        // language.
        if (c.Settings.Language is not ("de" or "en")) c.Settings.Language = "auto";
        c.Profiles ??= new();
        c.Automations ??= new();
        // With no profiles, four are added with the hotkeys Ctrl+Alt+1 to 4, and the first one
        // becomes active.
        if (c.Profiles.Count == 0)
        {
            foreach (var (name, key) in new[] { ("Gaming", "1"), ("Arbeit", "2"), ("Musik", "3"), ("Nacht", "4") })
                c.Profiles.Add(new Profile { Name = name, Hotkey = "Ctrl+Alt+" + key });
            c.ActiveProfileId = c.Profiles[0].Id;
        }
        foreach (var p in c.Profiles)
        {
            // Copies the read entries into a case-insensitive dictionary, so lookups by app name
            // ignore case.
            p.Apps = new Dictionary<string, AppRule>(p.Apps ?? new(), StringComparer.OrdinalIgnoreCase);
            foreach (var rule in p.Apps.Values)
            {
                rule.Routes ??= new();
                // The EQ must have exactly 10 bands; any other length is replaced with 10 zero
                // bands.
                if (rule.Eq == null || rule.Eq.Length != 10) rule.Eq = new float[10];
            }
        }
        if (c.Active == null) c.ActiveProfileId = c.Profiles[0].Id;
        return c;
    }

    /// <summary>
    /// The move replaces config.json in one step, so a reader finds either the old file or the new
    /// one and never a half-written file. IO exceptions reach the caller.
    /// </summary>
    public static void Save(Config c)
    {
        lock (gate)
        {
            Directory.CreateDirectory(Dir);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(c, Json));
            File.Move(tmp, FilePath, overwrite: true);
        }
    }
}
