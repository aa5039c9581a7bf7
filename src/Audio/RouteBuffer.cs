using System;

namespace SoundManager.Audio;

/// <summary>
/// One app's audio on its way to one device: the capture thread writes 48 kHz stereo, the
/// device's output thread reads it at its own rate and channel count, DelayMs late.
/// </summary>
internal sealed class RouteBuffer
{
    private const int Rate = 48000;
    /// <summary>Two seconds of stereo frames: room for the longest delay and a stalled device.</summary>
    private const int Capacity = Rate * 2;
    /// <summary>
    /// The lag kept with no delay set: enough for a capture packet and an output period to
    /// overlap. 30 ms is 1440 frames.
    /// </summary>
    private const int BaseFrames = Rate * 30 / 1000;
    /// <summary>A backlog more than 80 ms over the target is cut back to it.</summary>
    private const int SlackFrames = Rate * 80 / 1000;

    public readonly string DeviceId;
    /// <summary>Set by the engine while audio runs.</summary>
    public volatile float Gain = 1f;
    public volatile int DelayMs;
    /// <summary>Reads that ran dry, and backlogs that were cut; for GlitchReport.</summary>
    public int Underruns, Jumps;

    private readonly float[] ring = new float[Capacity * 2];
    private readonly object gate = new();
    // Frame counters since the start; the ring index is the counter modulo Capacity.
    private long written, read;
    private double frac;
    /// <summary>
    /// False until the target lag is buffered, and again after running dry or a delay change.
    /// </summary>
    private bool running;
    private int runningTarget;

    public RouteBuffer(string deviceId) => DeviceId = deviceId;

    /// <summary>Capture thread: interleaved stereo, samples = 2 × frames.</summary>
    public void Write(float[] buf, int samples)
    {
        int frames = samples / 2;
        lock (gate)
        {
            for (int i = 0; i < frames; i++)
            {
                int at = (int)((written + i) % Capacity) * 2;
                ring[at] = buf[2 * i];
                ring[at + 1] = buf[2 * i + 1];
            }
            written += frames;
            // A reader that fell a whole ring behind (device gone) loses the oldest audio.
            if (written - read > Capacity) { read = written - Capacity; frac = 0; }
        }
    }

    /// <summary>
    /// Output thread: adds the next frames, times Gain, to mix (interleaved, channels wide, at
    /// rate). Mono devices get both sides folded; devices with more channels get the front pair.
    /// </summary>
    public void MixInto(float[] mix, int frames, int channels, int rate)
    {
        float g = Gain;
        int target = BaseFrames + Math.Clamp(DelayMs, 0, 500) * Rate / 1000;
        // Source frames per device frame; 48 kHz on a 44.1 kHz device advances 1.088 a frame.
        double step = (double)Rate / rate;
        lock (gate)
        {
            // A changed delay starts over at the new lag: silence while a longer one fills, a skip
            // for a shorter one.
            if (running && target != runningTarget) running = false;
            if (!running)
            {
                if (written - read < target) return;
                read = written - target; frac = 0;
                running = true; runningTarget = target;
            }
            else if (written - read > target + SlackFrames)
            {
                // The writer ran ahead (clock drift, a stalled device): back to the target.
                read = written - target; frac = 0;
                Jumps++;
            }

            for (int i = 0; i < frames; i++)
            {
                // Interpolation needs this frame and the next.
                if (written - read < 2) { Underruns++; running = false; return; }
                int a = (int)(read % Capacity) * 2, b = (int)((read + 1) % Capacity) * 2;
                float t = (float)frac;
                float l = (ring[a] + (ring[b] - ring[a]) * t) * g;
                float r = (ring[a + 1] + (ring[b + 1] - ring[a + 1]) * t) * g;
                int o = i * channels;
                if (channels == 1) mix[o] += (l + r) * 0.5f;
                else { mix[o] += l; mix[o + 1] += r; }
                frac += step;
                while (frac >= 1) { frac -= 1; read++; }
            }
        }
    }
}
