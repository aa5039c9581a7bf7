using System.Runtime.InteropServices;
using System.Text;

namespace SoundManager.Audio;

/// <summary>What the engine needs to know about other processes: their image and their parent.</summary>
internal static class ProcessInfo
{
    private const int QueryLimitedInformation = 0x1000;
    private const uint SnapProcess = 0x2;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(int access, bool inherit, int pid);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, int pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32First(IntPtr snapshot, ref ProcessEntry entry);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32Next(IntPtr snapshot, ref ProcessEntry entry);

    /// <summary>
    /// Full path of the process image, or null when the process is gone or out of reach. The
    /// limited right is enough for processes of other users and elevated ones.
    /// </summary>
    public static string? PathOf(int pid)
    {
        try
        {
            IntPtr h = OpenProcess(QueryLimitedInformation, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                var sb = new StringBuilder(1024);
                int size = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
            }
            finally { CloseHandle(h); }
        }
        catch { return null; }
    }

    /// <summary>pid → parent pid of every process, from one snapshot. Empty when none can be taken.</summary>
    public static Dictionary<int, int> Parents()
    {
        var map = new Dictionary<int, int>();
        try
        {
            IntPtr snap = CreateToolhelp32Snapshot(SnapProcess, 0);
            // INVALID_HANDLE_VALUE is -1.
            if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return map;
            try
            {
                var e = new ProcessEntry { dwSize = Marshal.SizeOf<ProcessEntry>() };
                for (bool ok = Process32First(snap, ref e); ok; ok = Process32Next(snap, ref e))
                    map[e.th32ProcessID] = e.th32ParentProcessID;
            }
            finally { CloseHandle(snap); }
        }
        catch { }
        return map;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry
    {
        public int dwSize;
        public int cntUsage;
        public int th32ProcessID;
        public IntPtr th32DefaultHeapID;
        public int th32ModuleID;
        public int cntThreads;
        public int th32ParentProcessID;
        public int pcPriClassBase;
        public int dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }
}
