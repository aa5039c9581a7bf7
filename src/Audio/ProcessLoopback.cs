using System.Runtime.InteropServices;

namespace SoundManager.Audio;

/// <summary>
/// Activates a capture client that hears one process (and its children) only, through the
/// virtual process-loopback device.
/// </summary>
internal static class ProcessLoopback
{
    private const string VirtualDevice = "VAD\\Process_Loopback";
    private const int ActivationTypeProcessLoopback = 1;
    private const int IncludeTargetProcessTree = 0;
    private const ushort VtBlob = 65;

    [DllImport("Mmdevapi.dll", ExactSpelling = true)]
    private static extern int ActivateAudioInterfaceAsync([MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        ref Guid riid, IntPtr activationParams, IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation activationOperation);

    /// <summary>
    /// Blocks until the activation completes (at most 5 s) and throws when it fails. The client is
    /// not initialized yet.
    /// </summary>
    public static IAudioClient Activate(int pid)
    {
        var p = new ActivationParams
        {
            ActivationType = ActivationTypeProcessLoopback,
            TargetProcessId = pid,
            ProcessLoopbackMode = IncludeTargetProcessTree,
        };
        IntPtr pParams = Marshal.AllocHGlobal(Marshal.SizeOf<ActivationParams>());
        IntPtr pVariant = Marshal.AllocHGlobal(Marshal.SizeOf<BlobVariant>());
        try
        {
            Marshal.StructureToPtr(p, pParams, false);
            // The parameters travel as a PROPVARIANT holding a blob.
            Marshal.StructureToPtr(new BlobVariant { vt = VtBlob, cbSize = Marshal.SizeOf<ActivationParams>(), pBlobData = pParams }, pVariant, false);
            var done = new Completion();
            Guid iid = typeof(IAudioClient).GUID;
            int rc = ActivateAudioInterfaceAsync(VirtualDevice, ref iid, pVariant, done, out var op);
            if (rc != 0) throw new COMException("process loopback", rc);
            if (!done.Finished.Wait(5000)) throw new TimeoutException("process loopback");
            rc = op.GetActivateResult(out int hr, out object client);
            if (rc != 0) throw new COMException("process loopback", rc);
            if (hr != 0) throw new COMException("process loopback", hr);
            return (IAudioClient)client;
        }
        finally
        {
            Marshal.FreeHGlobal(pVariant);
            Marshal.FreeHGlobal(pParams);
        }
    }

    /// <summary>
    /// PROPVARIANT with VT_BLOB: the type, six reserved bytes, then the blob's size and pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BlobVariant
    {
        public ushort vt;
        public ushort r1, r2, r3;
        public int cbSize;
        public IntPtr pBlobData;
    }

    /// <summary>
    /// Called on a worker thread of the audio service; it must be agile, or the activation is
    /// refused.
    /// </summary>
    private sealed class Completion : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        public readonly ManualResetEventSlim Finished = new();

        public int ActivateCompleted(IActivateAudioInterfaceAsyncOperation op)
        {
            Finished.Set();
            return 0;
        }
    }
}

/// <summary>Marker: the object may be called from any apartment.</summary>
[ComImport, Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAgileObject
{
}

[ComImport, Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAudioClient
{
    /// <summary>
    /// Methods must stay in vtable order; the ones between Initialize and Start only hold their
    /// slots.
    /// </summary>
    [PreserveSig]
    int Initialize(int shareMode, int streamFlags, long bufferDuration, long periodicity, IntPtr format, IntPtr audioSessionGuid);
    [PreserveSig]
    int GetBufferSize(out int frames);
    [PreserveSig]
    int GetStreamLatency(out long latency);
    [PreserveSig]
    int GetCurrentPadding(out int frames);
    [PreserveSig]
    int IsFormatSupported(int shareMode, IntPtr format, out IntPtr closestMatch);
    [PreserveSig]
    int GetMixFormat(out IntPtr format);
    [PreserveSig]
    int GetDevicePeriod(out long defaultPeriod, out long minimumPeriod);
    [PreserveSig]
    int Start();
    [PreserveSig]
    int Stop();
    [PreserveSig]
    int Reset();
    [PreserveSig]
    int SetEventHandle(IntPtr eventHandle);
    [PreserveSig]
    int GetService(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object service);
}

/// <summary>WAVEFORMATEX: 18 bytes, packed on 2.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct WaveFormatEx
{
    public ushort wFormatTag;
    public ushort nChannels;
    public int nSamplesPerSec;
    public int nAvgBytesPerSec;
    public ushort nBlockAlign;
    public ushort wBitsPerSample;
    public ushort cbSize;
}
