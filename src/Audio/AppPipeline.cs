/*
 * Runs one background capture thread per process id: it opens loopback capture of that process at
 * 48 kHz stereo float and runs each packet through Dsp. It then copies the packet into every
 * current route and downmixes it to mono in a 2048-sample ring that Spectrum reads from another
 * thread. The thread and its readers share only volatile fields: tapPos, lastSound, routes, Failed
 * and Error. Any exception during setup or capture ends the thread with Failed set and the message
 * in Error. Dispose only raises the stop flag, and the thread itself stops the client and releases
 * the COM objects.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.Dsp;

namespace SoundManager.Audio;

/// <summary>
/// One process's audio: PROCESS_LOOPBACK capture → DSP → routes, plus a live spectrum.
/// </summary>
internal sealed class AppPipeline : IDisposable
{
    public const int SpectrumBands = 32;
    /// <summary>
    /// Must stay 1024, because Spectrum passes the log2 order 10 to the FFT and BuildEdges converts
    /// hertz to bins with this size.
    /// </summary>
    private const int FftSize = 1024;

    public readonly int Pid;
    readonly Thread thread;
    volatile bool stop;
    public volatile bool Failed;
    public volatile string Error;
    private volatile int tapPos;
    static readonly float[] window = BuildWindow();
    static readonly int[] bandEdges = BuildEdges();
    long lastSound;

    public readonly AppDsp Dsp = new();
    /// <summary>
    /// The capture loop enumerates whatever array reference it reads at the start of each packet,
    /// so replacing the whole array swaps the route set without locking.
    /// </summary>
    volatile RouteBuffer[] routes = Array.Empty<RouteBuffer>();
    public RouteBuffer[] Routes
    {
        get => routes;
        // Null becomes an empty array so the capture loop never enumerates null.
        set => routes = value ?? Array.Empty<RouteBuffer>();
    }

    public AppPipeline(int pid)
    {
        Pid = pid;
        thread = new Thread(Run) { IsBackground = true, Name = $"capture-{pid}", Priority = ThreadPriority.AboveNormal };
        thread.Start();
    }

    void Run()
    {
        IAudioClient raw = null;
        IAudioCaptureClient cap = null;
        IntPtr fmtPtr = IntPtr.Zero;
        using var evt = new AutoResetEvent(false);
        try
        {
            raw = ProcessLoopback.Activate(Pid);
            // Format tag 3 is IEEE float; 2 channels × 4 bytes gives nBlockAlign 8, and 48000 × 8
            // gives 384000 bytes per second.
            var fmt = new WaveFormatEx { wFormatTag = 3, nChannels = 2, nSamplesPerSec = 48000, wBitsPerSample = 32, nBlockAlign = 8, nAvgBytesPerSec = 384000 };
            fmtPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WaveFormatEx>());
            Marshal.StructureToPtr(fmt, fmtPtr, false);
            int rc = raw.Initialize(0 /* shared */,
                0x00060000 /* loopback | event callback */,
                200_000L /* 20 ms */, 0, fmtPtr, IntPtr.Zero);
            if (rc != 0) throw new COMException("capture init", rc);
            raw.SetEventHandle(evt.SafeWaitHandle.DangerousGetHandle());

            Guid iid = typeof(IAudioCaptureClient).GUID;
            rc = raw.GetService(ref iid, out object svc);
            if (rc != 0) throw new COMException("capture service", rc);
            cap = (IAudioCaptureClient)svc;
            raw.Start();

            // 96000 floats hold 48000 stereo frames, one second; larger packets are truncated by
            // the Math.Min below.
            var buf = new float[96_000];
            while (!stop)
            {
                // The 40 ms timeout lets the loop recheck stop even when no packet event arrives.
                evt.WaitOne(40);
                // Drains every queued packet per wakeup, and leaves the inner loop on a failed
                // call or an empty queue.
                while (!stop && cap.GetNextPacketSize(out int frames) == 0 && frames > 0)
                {
                    if (cap.GetBuffer(out IntPtr p, out int n, out int flags,
                        out _, out _) != 0) break;
                    int samples = Math.Min(n * 2, buf.Length);
                    // Flag 2 marks a silent packet, whose buffer is replaced by zeros instead of
                    // being copied.
                    if ((flags & 2) != 0) Array.Clear(buf, 0, samples); else Marshal.Copy(p, buf, 0, samples);
                    cap.ReleaseBuffer(n);

                    // Dsp takes a frame count, while routes take the interleaved sample count.
                    Dsp.Process(buf, samples / 2);
                    foreach (var r in routes) r.Write(buf, samples);

                    // mono tap — for the spectrum
                    int tp = tapPos;
                    bool active = false;
                    for (int i = 0; i < samples; i += 2)
                    {
                        float m = (buf[i] + buf[i + 1]) * 0.5f;
                        tap[tp] = m;
                        // The mask wrap only works because tap.Length is a power of two (2048).
                        tp = (tp + 1) & (tap.Length - 1);
                        // 5e-4 is about −66 dBFS; anything louder counts as sound for the spectrum
                        // timeout.
                        if (m is > 5e-4f or < -5e-4f) active = true;
                    }
                    tapPos = tp;
                    if (active) Volatile.Write(ref lastSound, Environment.TickCount64);
                }
            }
            raw.Stop();
        }
        catch (Exception e)
        {
            Failed = true;
            Error = e.Message;
        }
        finally
        {
            if (fmtPtr != IntPtr.Zero) Marshal.FreeHGlobal(fmtPtr);
            if (cap != null)
            {
                try { Marshal.ReleaseComObject(cap); } catch { }
            }
            if (raw != null)
            {
                try { Marshal.ReleaseComObject(raw); } catch { }
            }
            evt.Dispose();
        }
    }

    // ===== spectrum: live, log-scaled =====
    readonly float[] tap = new float[2048];
    static float[] BuildWindow()
    {
        var w = new float[FftSize];
        for (int i = 0; i < FftSize; i++) w[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (FftSize - 1)));
        return w;
    }
    static int[] BuildEdges()
    {
        var e = new int[SpectrumBands + 1];
        for (int b = 0; b <= SpectrumBands; b++)
        {
            double f = 45.0 * Math.Pow(16000.0 / 45.0, b / (double)SpectrumBands);
            // Bin width is 48000/1024 = 46.875 Hz: band edge 0 at 45 Hz rounds to bin 1, and edge
            // 32 at 16000 Hz gives bin 341.
            e[b] = Math.Clamp((int)Math.Round(f * FftSize / 48000.0), 1, FftSize / 2 - 1);
        }
        // no empty band in the bass — every band gets at least one bin
        for (int b = 1; b <= SpectrumBands; b++) if (e[b] <= e[b - 1]) e[b] = e[b - 1] + 1;
        return e;
    }
    readonly Complex[] fft = new Complex[FftSize];
    public int[] Spectrum()
    {
        // lastSound starts at 0, so no spectrum is produced until the first packet above the
        // threshold.
        if (Environment.TickCount64 - Volatile.Read(ref lastSound) > 400) return null; // no sound, no spectrum
        int tp = tapPos;
        for (int i = 0; i < FftSize; i++)
        {
            // Takes the newest 1024 samples ending just before tapPos; with tp = 100, i = 0 reads
            // index −924 + 2048 = 1124.
            int idx = tp - FftSize + i;
            if (idx < 0) idx += tap.Length;
            fft[i].X = tap[idx] * window[i];
            fft[i].Y = 0;
        }
        FastFourierTransform.FFT(true, 10, fft);
        var bands = new int[SpectrumBands];
        for (int b = 0; b < SpectrumBands; b++)
        {
            float peak = 0;
            for (int k = bandEdges[b]; k < bandEdges[b + 1] && k < FftSize / 2; k++)
            {
                float mag = fft[k].X * fft[k].X + fft[k].Y * fft[k].Y;
                if (mag > peak) peak = mag;
            }
            // Power goes to dB, then −60..0 dB maps linearly to 0..100; for example −30 dB becomes
            // 50.
            double db = 10 * Math.Log10(peak * 16 + 1e-12);
            bands[b] = (int)Math.Clamp((db + 60) / 60 * 100, 0, 100);
        }
        return bands;
    }

    public void Dispose() => stop = true;
}
