using System.Runtime.InteropServices;

namespace SoundManager.Audio;

/// <summary>
/// The Windows audio policy: the default device for all roles, the output an app is sent to
/// on its own, and resetting an endpoint so the apps that hold it move on.
/// </summary>
internal static class AppRouting
{
    // Endpoint ids are the tail of the device interface path that the per-app policy takes.
    private const string InterfacePrefix = @"\\?\SWD#MMDEVAPI#";
    private const string RenderInterface = "#{e6327cad-dcec-4949-ae8a-991e976a79d2}";
    private const int FlowRender = 0;
    private const int RoleConsole = 0, RoleMultimedia = 1, RoleCommunications = 2;

    /// <summary>The factory is kept for the life of the process, so its reference is never released.</summary>
    private static readonly Lazy<IntPtr> factory = new(OpenFactory);
    private static readonly Lazy<SetPersisted?> setPersisted = new(() => factory.Value == IntPtr.Zero ? null
        : Marshal.GetDelegateForFunctionPointer<SetPersisted>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(factory.Value), SetPersistedSlot * IntPtr.Size)));

    /// <summary>True when the per-app endpoint API could be had (Windows 10 1803 and later).</summary>
    public static bool Available => factory.Value != IntPtr.Zero;

    /// <summary>Makes a device the default for every role. Works for outputs and inputs alike; throws on failure.</summary>
    public static void SetDefaultDevice(string id)
    {
        var policy = (IPolicyConfig)new PolicyConfigClient();
        try
        {
            foreach (var role in new[] { RoleConsole, RoleMultimedia, RoleCommunications })
                Marshal.ThrowExceptionForHR(policy.SetDefaultEndpoint(id, role));
        }
        finally { Marshal.ReleaseComObject(policy); }
    }

    /// <summary>
    /// Sends one process's output to a device; "" hands it back to the default. Never throws: the
    /// engine calls it on every pass.
    /// </summary>
    public static void SetDevice(int pid, string deviceId)
    {
        try
        {
            var set = setPersisted.Value;
            if (set == null) return;
            IntPtr h = IntPtr.Zero;
            // A null HSTRING clears the app's own choice.
            var path = InterfacePrefix + deviceId + RenderInterface;
            if (deviceId.Length > 0 && WindowsCreateString(path, path.Length, out h) != 0) return;
            try
            {
                set(factory.Value, pid, FlowRender, RoleMultimedia, h);
                set(factory.Value, pid, FlowRender, RoleConsole, h);
            }
            finally { if (h != IntPtr.Zero) WindowsDeleteString(h); }
        }
        catch { }
    }

    /// <summary>
    /// Hides the endpoint and shows it again. Its streams are invalidated, and apps that reopen
    /// land on the default device.
    /// </summary>
    public static void KickDevice(string id)
    {
        var policy = (IPolicyConfig)new PolicyConfigClient();
        try
        {
            Marshal.ThrowExceptionForHR(policy.SetEndpointVisibility(id, 0));
            Marshal.ThrowExceptionForHR(policy.SetEndpointVisibility(id, 1));
        }
        finally { Marshal.ReleaseComObject(policy); }
    }

    private static IntPtr OpenFactory()
    {
        const string name = "Windows.Media.Internal.AudioPolicyConfig";
        // The interface id changed with Windows 10 21H2; the older one is asked second.
        foreach (var iid in new[] { new Guid("ab3d4648-e242-459f-b02f-541c70306324"), new Guid("2a59116d-6c4f-45e0-a74f-707e3fef9258") })
        {
            try
            {
                if (WindowsCreateString(name, name.Length, out var h) != 0) return IntPtr.Zero;
                try
                {
                    var id = iid;
                    if (RoGetActivationFactory(h, ref id, out var ptr) == 0 && ptr != IntPtr.Zero) return ptr;
                }
                finally { WindowsDeleteString(h); }
            }
            catch { }
        }
        return IntPtr.Zero;
    }

    [DllImport("combase.dll")]
    private static extern int RoGetActivationFactory(IntPtr activatableClassId, ref Guid iid, out IntPtr factory);
    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string source, int length, out IntPtr hstring);
    [DllImport("combase.dll")]
    private static extern int WindowsDeleteString(IntPtr hstring);

    [ComImport, Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9")]
    private class PolicyConfigClient
    {
    }

    /// <summary>
    /// Undocumented, stable since Vista. Methods must stay in vtable order; the first ten only hold
    /// their slots.
    /// </summary>
    [ComImport, Guid("f8679f50-850a-41cf-9c72-430f290290c8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPolicyConfig
    {
        [PreserveSig] int GetMixFormat();
        [PreserveSig] int GetDeviceFormat();
        [PreserveSig] int ResetDeviceFormat();
        [PreserveSig] int SetDeviceFormat();
        [PreserveSig] int GetProcessingPeriod();
        [PreserveSig] int SetProcessingPeriod();
        [PreserveSig] int GetShareMode();
        [PreserveSig] int SetShareMode();
        [PreserveSig] int GetPropertyValue();
        [PreserveSig] int SetPropertyValue();
        [PreserveSig] int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int role);
        [PreserveSig] int SetEndpointVisibility([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int visible);
    }

    /// <summary>
    /// SetPersistedDefaultAudioEndpoint of the factory. Both interface ids share the layout:
    /// three IUnknown and three IInspectable slots, nineteen other calls, then this one.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetPersisted(IntPtr self, int pid, int flow, int role, IntPtr deviceId);
    private const int SetPersistedSlot = 25;
}
