/*
 * Plays a shared-mode, event-driven WASAPI stream with 40 ms latency on one device and supplies
 * the samples itself. The player's thread calls Read, which zeroes a float scratch buffer, lets
 * each route add its frames at this device's rate and channel count, and copies the bytes out. The
 * device's mix format is kept if it is 32-bit float, otherwise 48 kHz stereo float is used. Dead
 * is raised whenever playback stops.
 */
using System;
using System.Collections.Generic;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Dmo;

namespace SoundManager.Audio;

/// <summary>
/// One output device — mixes its routes in the device's MixFormat
/// (48k stereo float when the MixFormat is not 32-bit float).
/// </summary>
internal sealed class DeviceOutput : IWaveProvider, IDisposable
{
    public readonly string DeviceId;
    readonly WasapiOut player;
    public WaveFormat WaveFormat { get; }
    readonly int rate, channels;
    public volatile bool Dead;

    volatile RouteBuffer[] routes = Array.Empty<RouteBuffer>();
    float[] scratch = new float[0];

    public DeviceOutput(MMDevice device)
    {
        DeviceId = device.ID;
        WaveFormat mix;
        using (var c = device.AudioClient) mix = c.MixFormat;
        WaveFormat = (mix.BitsPerSample == 32
                      && (mix.Encoding == WaveFormatEncoding.IeeeFloat
                          || (mix is WaveFormatExtensible w && w.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT)))
            ? mix : WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        rate = WaveFormat.SampleRate;
        channels = WaveFormat.Channels;
        player = new WasapiOut(device, AudioClientShareMode.Shared, true, 40);
        player.PlaybackStopped += (_, _) => Dead = true;
        player.Init(this);
        player.Play();
    }

    /// <summary>
    /// Copies the list, so later edits to the caller's list have no effect; Read sees either the
    /// old array or the new one.
    /// </summary>
    public void SetRoutes(List<RouteBuffer> list) => routes = list.ToArray();

    public int Read(byte[] buffer, int offset, int count)
    {
        // Every format here is 4-byte float; for example count 3840 with 2 channels gives 480
        // frames and 960 samples.
        int frames = count / (4 * channels);
        int n = frames * channels;
        if (scratch.Length < n) scratch = new float[n];
        Array.Clear(scratch, 0, n);
        foreach (var r in routes) r.MixInto(scratch, frames, channels, rate);
        Buffer.BlockCopy(scratch, 0, buffer, offset, n * 4);
        // Zeroes any leftover bytes of a partial frame and always reports count as read, so the
        // player never sees an end of stream.
        if (n * 4 < count) Array.Clear(buffer, offset + n * 4, count - n * 4);
        return count;
    }

    public void Dispose()
    {
        try { player.Stop(); } catch { }
        try { player.Dispose(); } catch { }
    }
}
