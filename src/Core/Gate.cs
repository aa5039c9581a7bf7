namespace SoundManager.Core;

/// <summary>
/// Where the licence stands. Loading until the first answer; only Ok lets the engine run.
/// </summary>
public enum GateState
{
    Loading,
    Ok,
    Offline,
    Blocked,
}

/// <summary>An update the server offers, with the release notes of the feed.</summary>
public sealed class UpdateInfo
{
    public string Version { get; set; } = "";
    /// <summary>Relative to the licence server.</summary>
    public string Url { get; set; } = "";
    /// <summary>Lowercase hex of the installer's SHA-256.</summary>
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public bool Required { get; set; }
    /// <summary>
    /// The "releases" array of the feed as raw JSON. Json() parses it, so it stays an empty array
    /// when the feed gave nothing.
    /// </summary>
    public string NotesJson { get; set; } = "[]";
}
