using Microsoft.Win32;

namespace SoundManager;

/// <summary>Starting with Windows: one value in the user's Run key, starting the app hidden in the tray.</summary>
internal static class Autostart
{
    private const string Name = "SoundManager";

    /// <summary>On writes the value for this executable, off removes it.</summary>
    public static void Set(bool on, string exe)
    {
        if (!on) { Remove(); return; }
        using var k = Registry.CurrentUser.CreateSubKey(Setup.RunKey)!;
        k.SetValue(Name, $"\"{exe}\" --minimized");
    }

    public static void Remove()
    {
        using var k = Registry.CurrentUser.OpenSubKey(Setup.RunKey, true);
        k?.DeleteValue(Name, false);
    }
}
