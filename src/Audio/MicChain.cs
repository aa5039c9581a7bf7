/*
 * Processes microphone samples in place, one at a time, in the order the summary lists. Configure
 * recomputes the filter coefficients before publishing the new settings, and Process reads the
 * settings once per call so a block never mixes two configurations. Meter fields are written on
 * the audio thread: peaks, clip count and the RMS sums grow until ResetPeaks. Every output sample
 * also goes into a 1024-sample ring that Spectrum analyses. With noise reduction on, output is
 * delayed by the STFT and stays silent during warm-up.
 */
using System;
using System.Linq;
using NAudio.Dsp;
using SoundManager.Core;

namespace SoundManager.Audio;

/// <summary>
/// Microphone chain — studio style:
/// Gain → High-pass → Noise reduction → Noise gate → 10-band parametric EQ
/// → Compressor (+makeup) → De-esser → AGC → Limiter.
/// </summary>
internal sealed class MicChain
{
    /// <summary>
    /// Fft 512 is FFT order 9, and Hop is half of it for 50% overlap.
    /// </summary>
    private const int Fft = 512, Hop = 256, Bands = 32;
    readonly int rate;
    private volatile MicSettings s = new();

    readonly Biquad hpf = new(), ess = new();
    readonly Biquad[] eq = Enumerable.Range(0, 10).Select(_ => new Biquad()).ToArray();

    // gate state
    private float gateEnv, gateGain = 1f, essEnv;
    private long gateHeldUntil, samples;

    // compressor state
    private float compEnvDb = 0f;

    // AGC
    private float agcRms = 0.01f, agcGain = 1f;

    // meter
    public float InPeak, InRms, OutPeak, GainReduction, AgcDb;
    public int Clips;
    public float NoiseFloorDb = -90f;
    public bool GateOpen = true;

    // limiter
    private float limGain = 1f;

    // noise reduction — STFT spectral subtraction
    private readonly float[] inBuf = new float[Fft], outBuf = new float[Fft], window = new float[Fft];
    private readonly float[] noise = new float[Fft / 2 + 1];
    private readonly float[] binGain = new float[Fft / 2 + 1];
    private readonly Complex[] spec = new Complex[Fft];
    private readonly float[] pending = new float[Hop], ready = new float[Hop];
    private int pendingAt, readyAt = Hop;
    private float floorTrack = 0.001f;

    // oscilloscope — waveform + band analyzer (mic path only)
    private readonly float[] tap = new float[1024];
    private readonly Complex[] tapFft = new Complex[1024];
    private int tapAt;

    public MicChain(int sampleRate)
    {
        rate = sampleRate;
        // The square-root periodic Hann is applied at both analysis and synthesis, so the product
        // is a Hann window that overlap-adds to a constant at 50% overlap.
        for (int i = 0; i < Fft; i++) window[i] = (float)Math.Sqrt(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / Fft));
        for (int k = 0; k <= Fft / 2; k++) { binGain[k] = 1f; noise[k] = 1e-4f; }
    }

    public void Configure(MicSettings c)
    {
        hpf.HighPass(rate, c.HpfHz, 0.707);
        ess.HighPass(rate, 5200, 0.707);
        for (int i = 0; i < eq.Length; i++)
            eq[i].Peak(rate, AppDsp.Bands[i], 1.41, c.Eq && c.EqGains != null && i < c.EqGains.Length ? c.EqGains[i] : 0f);
        s = c;
    }

    public void ResetPeaks() { InPeak = OutPeak = 0; rmsAcc = 0; rmsCount = 0; }
    double rmsAcc; int rmsCount;

    static float Db(float v) => 20f * (float)Math.Log10(v + 1e-9f);
    static float Lin(float db) => (float)Math.Pow(10, db / 20.0);

    /// <summary>
    /// One-pole smoothing step that covers about 63% of a change in ms milliseconds: at 48 kHz, 10
    /// ms is 480 samples, giving about 0.00208 per sample. Times below 0.1 ms are raised to 0.1.
    /// </summary>
    float Coef(float ms) => 1f - (float)Math.Exp(-1.0 / (Math.Max(0.1f, ms) * 0.001 * rate));

    public void Process(float[] x, int n)
    {
        var c = s;
        float inGain = Lin(c.GainDb);
        // Closing 8 dB below the opening level gives hysteresis, so the gate does not chatter near
        // the threshold.
        float gateOpenLin = Lin(c.GateOpenDb), gateCloseLin = Lin(c.GateOpenDb - 8f);
        float gateRel = Coef(c.GateReleaseMs), gateAtk = Coef(2f);
        float compAtk = Coef(c.CompAttackMs), compRel = Coef(c.CompReleaseMs);
        float makeup = Lin(c.CompMakeupDb);
        float ceiling = Lin(c.LimiterDb);
        float limRel = Coef(60);
        float grPeak = 0f;

        for (int i = 0; i < n; i++)
        {
            float v = x[i] * inGain;
            float av = Math.Abs(v);
            if (av > InPeak) InPeak = av;
            if (av >= 0.999f) Clips++;
            rmsAcc += v * v; rmsCount++;

            // noise floor tracker — fast down, slow up
            floorTrack += (av - floorTrack) * (av < floorTrack ? 0.002f : 1.5e-6f);

            // High-pass
            if (c.Hpf) v = hpf.Run(v);

            // Noise reduction — spectral subtraction
            if (c.Denoise) v = Denoise(v, c.DenoiseDb);

            // Noise gate (envelope follower)
            if (c.Gate)
            {
                float sig = Math.Abs(v);
                // Fast rise (half the gap per sample) and a 40 ms fall.
                gateEnv += (sig - gateEnv) * (sig > gateEnv ? 0.5f : Coef(40));
                // Every sample above the open level pushes the hold forward; 100 ms at 48 kHz
                // keeps the gate open 4800 samples past the last such sample.
                if (gateEnv >= gateOpenLin) { GateOpen = true; gateHeldUntil = samples + (long)(c.GateHoldMs * 0.001 * rate); }
                else if (gateEnv < gateCloseLin && samples > gateHeldUntil) GateOpen = false;

                // A closed gate attenuates to 0.001 (−60 dB) rather than to silence.
                float target = GateOpen ? 1f : 0.001f;
                gateGain += (target - gateGain) * (target > gateGain ? gateAtk : gateRel);
                v *= gateGain;
            }
            else GateOpen = true;

            // 10-band EQ
            if (c.Eq) for (int b = 0; b < eq.Length; b++) v = eq[b].Run(v);

            // Compressor — soft knee
            if (c.Comp)
            {
                float inDb = Db(Math.Abs(v));
                const float knee = 6f;
                float over = inDb - c.CompThresholdDb;
                // Within ±3 dB of the threshold the curve is quadratic; with threshold −20 and
                // ratio 4, an input of −10 dB is 10 dB over and gets 7.5 dB of reduction, and
                // exactly at threshold gets 0.5625 dB.
                float target = over <= -knee / 2 ? 0 : over >= knee / 2
                    ? over * (1f - 1f / c.CompRatio)
                    : (over + knee / 2) * (over + knee / 2) / (2 * knee) * (1f - 1f / c.CompRatio);
                compEnvDb += (target - compEnvDb) * (target > compEnvDb ? compAtk : compRel);
                if (compEnvDb > grPeak) grPeak = compEnvDb;
                v *= Lin(-compEnvDb) * makeup;
            }

            // de-esser — sibilance band
            if (c.DeEss)
            {
                float hi = ess.Run(v), lo = v - hi;
                float hiA = Math.Abs(hi);
                essEnv += (hiA - essEnv) * (hiA > essEnv ? Coef(1) : Coef(50));
                // thr is the sibilance envelope's level above −34 dB; at −24 dB it is 10, giving
                // 7.5 dB of cut, capped at DeEssDb.
                float thr = Db(essEnv) - -34f;
                float red = thr > 0 ? Math.Min(c.DeEssDb, thr * 0.75f) : 0;
                v = lo + hi * Lin(-red);
            }

            // AGC — RMS tracker
            if (c.Agc)
            {
                float sq = v * v;
                // The level estimate learns only while the gate is open and the signal is above
                // 0.003, so pauses do not pump the gain up.
                if (GateOpen && Math.Abs(v) > 0.003f) agcRms += (sq - agcRms) * Coef(400);
                // Gain is limited to ±12 dB; a −20 dB target (0.1) over an RMS of 0.05 asks for
                // 2×.
                float target = Math.Clamp(Lin(c.AgcTargetDb) / ((float)Math.Sqrt(agcRms) + 1e-6f), 0.25f, 4f);
                agcGain += (target - agcGain) * Coef(1500);
                v *= agcGain;
            }

            // Limiter — the last wall
            if (c.Limiter)
            {
                float av2 = Math.Abs(v);
                // Instant attack puts the peak exactly at the ceiling, and recovery toward unity
                // takes about 60 ms.
                if (av2 * limGain > ceiling) limGain = ceiling / (av2 + 1e-9f);
                else limGain += (1f - limGain) * limRel;
                v *= limGain;
            }

            if (v > 1f) v = 1f; else if (v < -1f) v = -1f;
            float ao = Math.Abs(v);
            if (ao > OutPeak) OutPeak = ao;
            tap[tapAt] = v; tapAt = (tapAt + 1) & (tap.Length - 1);
            x[i] = v;
            samples++;
        }
        // GainReduction is the largest compressor reduction, in dB, within this call.
        GainReduction = grPeak;
        AgcDb = c.Agc ? Db(agcGain) : 0;
        InRms = rmsCount > 0 ? (float)Math.Sqrt(rmsAcc / rmsCount) : 0;
        NoiseFloorDb = Db(floorTrack);
    }

    /// Spectral subtraction with minimum statistics — STFT, sqrt-Hann, 50% overlap.
    float Denoise(float v, float depthDb)
    {
        pending[pendingAt++] = v;
        if (pendingAt == Hop)
        {
            pendingAt = 0;
            // inBuf always holds the newest 512 samples: the older half moves down and the new hop
            // fills the top.
            Array.Copy(inBuf, Hop, inBuf, 0, Hop);
            Array.Copy(pending, 0, inBuf, Hop, Hop);
            for (int i = 0; i < Fft; i++) { spec[i].X = inBuf[i] * window[i]; spec[i].Y = 0; }
            FastFourierTransform.FFT(true, 9, spec);

            // Depth sets the lowest bin gain; for example 20 dB gives a floor of 0.1.
            float floor = (float)Math.Pow(10, -depthDb / 20.0);
            for (int k = 0; k <= Hop; k++)
            {
                float mag = MathF.Sqrt(spec[k].X * spec[k].X + spec[k].Y * spec[k].Y);
                // minimum statistics — falls fast when signal is below the noise, rises slowly
                noise[k] = mag < noise[k] ? noise[k] * 0.7f + mag * 0.3f : noise[k] * 1.0025f + 1e-9f;
                // The 2.2 factor over-subtracts: bins whose magnitude is under 2.2 × the noise
                // estimate fall to the floor.
                float target = Math.Clamp(1f - 2.2f * noise[k] / (mag + 1e-9f), floor, 1f);
                // per-bin smoothing kills the musical-noise warble
                binGain[k] = binGain[k] * 0.55f + target * 0.45f;
                spec[k].X *= binGain[k]; spec[k].Y *= binGain[k];
                // Mirroring the gains onto the negative-frequency bins keeps the spectrum
                // conjugate-symmetric so the inverse stays real; bins 0 and 256 (Nyquist) have no
                // mirror.
                if (k > 0 && k < Hop) { spec[Fft - k].X *= binGain[k]; spec[Fft - k].Y *= binGain[k]; }
            }
            FastFourierTransform.FFT(false, 9, spec);
            // Overlap-add: after this sum the lower half of outBuf is complete and becomes the
            // next Hop output samples.
            for (int i = 0; i < Fft; i++) outBuf[i] += spec[i].X * window[i];
            Array.Copy(outBuf, 0, ready, 0, Hop);
            Array.Copy(outBuf, Hop, outBuf, 0, Hop);
            Array.Clear(outBuf, Hop, Hop);
            readyAt = 0;
        }
        return readyAt < Hop ? ready[readyAt++] : 0; // warm-up
    }

    /// Spectrum of the microphone — 32 logarithmic bands, 0..100.
    public int[] Spectrum()
    {
        // tapAt points at the oldest sample, so the FFT sees the ring from oldest to newest.
        int start = tapAt;
        for (int i = 0; i < 1024; i++)
        {
            float w = 0.5f - 0.5f * (float)Math.Cos(2 * Math.PI * i / 1024);
            tapFft[i].X = tap[(start + i) & (tap.Length - 1)] * w;
            tapFft[i].Y = 0;
        }
        FastFourierTransform.FFT(true, 10, tapFft);
        var bands = new int[Bands];
        const double lo = 60.0, hi = 12000.0;
        for (int b = 0; b < Bands; b++)
        {
            double f1 = lo * Math.Pow(hi / lo, b / (double)Bands), f2 = lo * Math.Pow(hi / lo, (b + 1.0) / Bands);
            // k1 is at least 1 and k2 at least k1 + 1, so every band has a bin; at 48 kHz band 0
            // spans about 60–71 Hz, which both truncate to bin 1, so k2 becomes 2.
            int k1 = Math.Clamp((int)(f1 * 1024 / rate), 1, 510), k2 = Math.Clamp((int)(f2 * 1024 / rate), k1 + 1, 511);
            float m = 0;
            for (int k = k1; k < k2; k++) { float p = tapFft[k].X * tapFft[k].X + tapFft[k].Y * tapFft[k].Y; if (p > m) m = p; }
            // −66..0 dB maps linearly to 0..100.
            bands[b] = (int)Math.Clamp((10 * Math.Log10(m * 16 + 1e-12) + 66) / 66 * 100, 0, 100);
        }
        return bands;
    }
}
