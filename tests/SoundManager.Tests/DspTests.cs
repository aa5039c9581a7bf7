using SoundManager.Audio;
using SoundManager.Core;
using Xunit;

namespace SoundManager.Tests;

public class AppDspTests
{
    static float[] Sine(double hz, int frames, float amp, int rate = 48000)
    {
        var x = new float[frames * 2];
        for (int i = 0; i < frames; i++) x[2 * i] = x[2 * i + 1] = (float)(amp * Math.Sin(2 * Math.PI * hz * i / rate));
        return x;
    }

    static double Rms(float[] x, int from)
    {
        double s = 0;
        for (int i = from; i < x.Length; i++) s += x[i] * x[i];
        return Math.Sqrt(s / (x.Length - from));
    }

    /// <summary>Gain in dB of a settled sine through a fresh DSP with band 3 (250 Hz) at +12 dB.</summary>
    static double BoostAt(double hz)
    {
        var dsp = new AppDsp();
        var eq = new float[10];
        eq[3] = 12;
        dsp.Configure(true, eq, 0, 0, false, false, false);
        var x = Sine(hz, 48000, 0.05f);
        double before = Rms(x, 48000);
        dsp.Process(x, 48000);
        return 20 * Math.Log10(Rms(x, 48000) / before);
    }

    [Fact]
    public void BandBoostShowsAtItsBandAndNotFarAway()
    {
        Assert.Equal(250, AppDsp.Bands[3]);
        Assert.InRange(BoostAt(250), 11, 13);
        Assert.InRange(BoostAt(4000), -1, 1);
    }

    [Fact]
    public void UnchangedSettingsKeepFilterState()
    {
        var eq = new float[] { 3, 0, -4, 6, 0, 0, 2, 0, -3, 0 };
        var steady = new AppDsp();
        var reconfigured = new AppDsp();
        steady.Configure(true, eq, -2, 0.2f, false, true, true);
        reconfigured.Configure(true, eq, -2, 0.2f, false, true, true);
        var a = Sine(180, 48000, 0.6f);
        var b = (float[])a.Clone();
        // The engine configures on every pass; here before each 10 ms block, with a copy of the array.
        for (int at = 0; at < 48000; at += 480)
        {
            reconfigured.Configure(true, (float[])eq.Clone(), -2, 0.2f, false, true, true);
            var blockA = a.AsSpan(at * 2, 960).ToArray();
            var blockB = b.AsSpan(at * 2, 960).ToArray();
            steady.Process(blockA, 480);
            reconfigured.Process(blockB, 480);
            Assert.Equal(blockA, blockB);
        }
    }

    [Fact]
    public void BalanceTurnsDownTheOtherSide()
    {
        var dsp = new AppDsp();
        dsp.Configure(false, null, 0, 1, false, false, false);
        var x = new float[] { 0.5f, 0.5f, -0.3f, -0.3f };
        dsp.Process(x, 2);
        Assert.Equal(new[] { 0f, 0.5f, 0f, -0.3f }, x);

        dsp.Configure(false, null, 0, -0.5f, false, false, false);
        x = new float[] { 0.5f, 0.5f };
        dsp.Process(x, 1);
        Assert.Equal(new[] { 0.5f, 0.25f }, x);
    }

    [Fact]
    public void MonoFoldsBothSides()
    {
        var dsp = new AppDsp();
        dsp.Configure(false, null, 0, 0, true, false, false);
        var x = new float[] { 0.4f, 0f, 0f, -0.2f };
        dsp.Process(x, 2);
        Assert.Equal(new[] { 0.2f, 0.2f, -0.1f, -0.1f }, x);
    }
}

public class RouteBufferTests
{
    const int Target = 1440;   // 30 ms at 48 kHz, the lag kept with no delay

    static float[] Constant(int frames, float l, float r)
    {
        var x = new float[frames * 2];
        for (int i = 0; i < frames; i++) { x[2 * i] = l; x[2 * i + 1] = r; }
        return x;
    }

    [Fact]
    public void GainScalesTheAudio()
    {
        var rb = new RouteBuffer("dev") { Gain = 0.5f };
        rb.Write(Constant(4800, 0.4f, -0.8f), 9600);
        var mix = new float[960];
        rb.MixInto(mix, 480, 2, 48000);
        Assert.All(mix.Where((_, i) => i % 2 == 0), v => Assert.Equal(0.2f, v, 5));
        Assert.All(mix.Where((_, i) => i % 2 == 1), v => Assert.Equal(-0.4f, v, 5));
    }

    /// <summary>Output frame at which an impulse written 0.5 s in comes out, in 10 ms steps of write and read.</summary>
    static int ImpulseAt(int delayMs)
    {
        var rb = new RouteBuffer("dev") { DelayMs = delayMs };
        var mix = new float[960];
        for (int block = 0; block < 200; block++)
        {
            var x = new float[960];
            if (block == 50) x[0] = x[1] = 1f;
            rb.Write(x, 960);
            Array.Clear(mix);
            rb.MixInto(mix, 480, 2, 48000);
            int hit = Array.FindIndex(mix, v => v > 0.5f);
            if (hit >= 0) return block * 480 + hit / 2;
        }
        return -1;
    }

    [Fact]
    public void DelayPlaysLater()
    {
        int direct = ImpulseAt(0), delayed = ImpulseAt(100);
        Assert.InRange(direct - 50 * 480, Target - 480, Target + 480);
        Assert.InRange(delayed - direct, 4800 - 480, 4800 + 480);
    }

    [Fact]
    public void RunningDryCountsAnUnderrun()
    {
        var rb = new RouteBuffer("dev");
        var mix = new float[2 * 4800];
        // Not yet primed: silence, and nothing counted.
        rb.MixInto(mix, 480, 2, 48000);
        Assert.Equal(0, rb.Underruns);
        rb.Write(Constant(Target, 0.5f, 0.5f), Target * 2);
        rb.MixInto(mix, 4800, 2, 48000);
        Assert.Equal(1, rb.Underruns);
        Assert.Equal(0, mix[2 * 3000]);
    }

    [Fact]
    public void BacklogPastTheTargetIsCutAndCounted()
    {
        var rb = new RouteBuffer("dev");
        var mix = new float[960];
        rb.Write(Constant(Target, 0.1f, 0.1f), Target * 2);
        rb.MixInto(mix, 480, 2, 48000);
        // The device stalls for half a second while the app keeps writing.
        rb.Write(Constant(24000, 0.1f, 0.1f), 48000);
        rb.Write(Constant(Target, 0.9f, 0.9f), Target * 2);
        Array.Clear(mix);
        rb.MixInto(mix, 480, 2, 48000);
        Assert.Equal(1, rb.Jumps);
        // Back at the target lag, the newest audio plays next.
        Assert.Equal(0.9f, mix[0], 5);
    }

    [Fact]
    public void OtherRateAndChannelCount()
    {
        var rb = new RouteBuffer("dev");
        // A ramp on the left and silence on the right.
        var x = new float[2 * 9600];
        for (int i = 0; i < 9600; i++) x[2 * i] = i / 48000f;
        rb.Write(x, x.Length);

        // A mono device at 24 kHz: both sides folded, two source frames a device frame.
        var mono = new float[100];
        rb.MixInto(mono, 100, 1, 24000);
        for (int k = 1; k < 100; k++) Assert.Equal(1 / 48000f, mono[k] - mono[k - 1], 6);

        // Six channels: the pair lands at the front, the rest stays silent.
        var six = new float[6 * 10];
        rb.MixInto(six, 10, 6, 48000);
        Assert.True(six[0] > 0);
        Assert.All(six.Where((_, i) => i % 6 > 1), v => Assert.Equal(0f, v));
    }
}

public class MicChainTests
{
    [Fact]
    public void CompressorStartsWithoutGainReduction()
    {
        // A quiet voice, far under the threshold: only the makeup gain applies, from the first sample.
        var chain = new MicChain(48000);
        var s = new MicSettings { Comp = true, Limiter = false };
        chain.Configure(s);
        var x = Enumerable.Repeat(0.01f, 480).ToArray();
        chain.Process(x, x.Length);
        float makeup = (float)Math.Pow(10, s.CompMakeupDb / 20);
        Assert.All(x, v => Assert.Equal(0.01f * makeup, v, 4));
    }
}
