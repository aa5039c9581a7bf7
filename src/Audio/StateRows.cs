using SoundManager.Core;

namespace SoundManager.Audio;

/// <summary>One output device in the state message.</summary>
public sealed class DeviceInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>headphones, monitor, digital, virtual or speaker; picks the symbol.</summary>
    public string Kind { get; set; } = "speaker";
    /// <summary>False for a device a rule names that is not plugged in.</summary>
    public bool Active { get; set; }
    public bool IsDefault { get; set; }
    public float Volume { get; set; }
    public bool Mute { get; set; }
}

/// <summary>One app in the state message, running or known from a rule.</summary>
public sealed class AppInfo
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Running { get; set; }
    /// <summary>False for the system sounds, which cannot be routed.</summary>
    public bool Routable { get; set; }
    /// <summary>global, direct, limited or managed: how its audio reaches the devices.</summary>
    public string Mode { get; set; } = "global";
    public bool HasIcon { get; set; }
    public float Volume { get; set; } = 1f;
    public bool Mute { get; set; }
    public AppRule? Rule { get; set; }
}
