/*
 * Declares the COM struct and interfaces used to activate a process-loopback capture client
 * asynchronously and read captured packets. The completion handler gets the operation, whose
 * result yields the activated interface.
 */
using System.Runtime.InteropServices;

namespace SoundManager.Audio;

// COM interop for activating a process-loopback audio capture client.

[StructLayout(LayoutKind.Sequential)]
internal struct ActivationParams
{
    /// <summary>
    /// The sequential int fields mirror the native layout, and marshaling depends on this order.
    /// </summary>
    public int ActivationType;      // AUDIOCLIENT_ACTIVATION_TYPE
    public int TargetProcessId;     // AUDIOCLIENT_PROCESS_LOOPBACK_PARAMS
    public int ProcessLoopbackMode; // PROCESS_LOOPBACK_MODE
}

[ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IActivateAudioInterfaceCompletionHandler
{
    /// <summary>
    /// PreserveSig returns the HRESULT as an int instead of throwing, so callers must check it.
    /// </summary>
    [PreserveSig]
    int ActivateCompleted(IActivateAudioInterfaceAsyncOperation op);
}

[ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IActivateAudioInterfaceAsyncOperation
{
    [PreserveSig]
    int GetActivateResult(out int activateResult, [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
}

[ComImport, Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAudioCaptureClient
{
    [PreserveSig]
    int GetBuffer(out nint data, out int frames, out int flags, out long devicePosition, out long qpcPosition);
    [PreserveSig]
    int ReleaseBuffer(int frames);
    [PreserveSig]
    int GetNextPacketSize(out int frames);
}
