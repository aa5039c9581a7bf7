using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

// Store.Dir, api.json and the install key are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoundManager.Tests;

static class TestSetup
{
    /// <summary>Store reads SOUNDMANAGER_DIR once, so it is set before any test touches it.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var dir = Path.Combine(Path.GetTempPath(), "sm-tests-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("SOUNDMANAGER_DIR", dir);
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "sm-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Setup.ExtractFolder, the one that Install uses.</summary>
    public static void ExtractFolder(ZipArchive zip, string prefix, string dest) =>
        typeof(Setup).GetMethod("ExtractFolder", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { zip, prefix, dest });

    /// <summary>Polls until the condition holds, or fails after the timeout.</summary>
    public static void Until(Func<bool> condition, int ms = 5000)
    {
        var end = Environment.TickCount64 + ms;
        while (!condition())
        {
            if (Environment.TickCount64 > end) throw new TimeoutException("condition not met in " + ms + " ms");
            Thread.Sleep(20);
        }
    }
}
