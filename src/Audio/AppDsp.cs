using System;
using System.Linq;

namespace SoundManager.Audio;

/// <summary>
/// The effects of one captured app: 10-band EQ with preamp, balance, mono, night (tames loud
/// peaks) and level (evens out loudness). Interleaved stereo float at 48 kHz, in place.
/// </summary>
internal sealed class AppDsp
{
    /// <summary>
    /// Centre frequencies of the ten EQ bands, shared with the mic EQ and the UI. Index 3 is
    /// 250 Hz.
    /// </summary>
    public static readonly int[] Bands = [31, 62, 125, 250, 500, 1000, 2000, 4000, 8000, 16000];

    private const int Rate = 48000;
    // Night: above -24 dB the level rises only a quarter as fast; quiet parts gain 6 dB.
    private const float NightThresholdDb = -24f, NightRatio = 4f, NightMakeupDb = 6f;
    // Level: rides the gain towards -20 dB RMS, at most ±12 dB.
    private const float LevelTargetDb = -20f;

    private readonly Biquad[] left = Enumerable.Range(0, 10).Select(_ => new Biquad()).ToArray();
    private readonly Biquad[] right = Enumerable.Range(0, 10).Select(_ => new Biquad()).ToArray();
    /// <summary>
    /// Configure swaps in a whole settings object, and Process reads it once per block, so a block
    /// never mixes old and new flags.
    /// </summary>
    private volatile Settings s = new();
    /// <summary>
    /// The gains the filters were last designed for. Configure runs on every engine pass, and only
    /// a changed band is designed again; the filter state is never touched.
    /// </summary>
    private readonly float[] designed = new float[10];

    // night: smoothed gain reduction in dB
    private float nightDb;
    // level: RMS tracker and the gain riding on it
    private float levelRms = 0.01f, levelGain = 1f;

    public void Configure(bool eqOn, float[]? eq, float preamp, float balance, bool mono, bool night, bool level)
    {
        var c = new Settings
        {
            // An EQ that is not exactly ten bands stays off.
            EqOn = eqOn && eq is { Length: 10 },
            Preamp = Lin(Math.Clamp(preamp, -12, 12)),
            Balance = Math.Clamp(balance, -1, 1),
            Mono = mono, Night = night, Level = level,
        };
        if (c.EqOn)
            for (int i = 0; i < 10; i++)
            {
                // Compared by value: the rule's array may be edited in place.
                if (eq![i] == designed[i]) continue;
                designed[i] = eq[i];
                left[i].Peak(Rate, Bands[i], 1.41, eq[i]);
                right[i].Peak(Rate, Bands[i], 1.41, eq[i]);
            }
        s = c;
    }

    static float Db(float v) => 20f * (float)Math.Log10(v + 1e-9f);
    static float Lin(float db) => (float)Math.Pow(10, db / 20.0);

    /// <summary>
    /// Per-sample one-pole coefficient for a time constant in ms. Example: 10 ms at 48 kHz is 480
    /// samples, giving 1 - e^(-1/480) ≈ 0.00208.
    /// </summary>
    static float Coef(float ms) => 1f - (float)Math.Exp(-1.0 / (ms * 0.001 * Rate));

    static readonly float NightAtk = Coef(2), NightRel = Coef(250), LevelTrack = Coef(3000), LevelRide = Coef(1500);

    public void Process(float[] x, int frames)
    {
        var c = s;
        // Balance within .01 of centre counts as centre, as in AppRule.NeedsProcessing.
        bool pan = Math.Abs(c.Balance) > .01f;
        if (!c.EqOn && !c.Mono && !c.Night && !c.Level && !pan) return;
        // Balance 0.5 leaves the right side alone and takes the left down to half.
        float gl = pan && c.Balance > 0 ? 1 - c.Balance : 1f, gr = pan && c.Balance < 0 ? 1 + c.Balance : 1f;
        float makeup = Lin(NightMakeupDb), levelTarget = Lin(LevelTargetDb);

        for (int i = 0; i < frames; i++)
        {
            float l = x[2 * i], r = x[2 * i + 1];

            // EQ, with the preamp in front of it
            if (c.EqOn)
            {
                l *= c.Preamp; r *= c.Preamp;
                for (int b = 0; b < 10; b++) { l = left[b].Run(l); r = right[b].Run(r); }
            }

            // Mono folds first, so the balance can still pan the folded signal.
            if (c.Mono) l = r = (l + r) * 0.5f;
            l *= gl; r *= gr;

            // Night — peak compressor on the louder side, both sides get the same gain
            if (c.Night)
            {
                float over = Db(Math.Max(Math.Abs(l), Math.Abs(r))) - NightThresholdDb;
                float target = over > 0 ? over * (1f - 1f / NightRatio) : 0f;
                // Fast attack catches the peak, the slow release keeps it from pumping.
                nightDb += (target - nightDb) * (target > nightDb ? NightAtk : NightRel);
                float g = makeup * Lin(-nightDb);
                l *= g; r *= g;
            }

            // Level — slow RMS rider
            if (c.Level)
            {
                float sq = (l * l + r * r) * 0.5f;
                // Only sound above about -60 dB is learned, so pauses do not drive the gain up.
                if (sq > 1e-6f) levelRms += (sq - levelRms) * LevelTrack;
                float target = Math.Clamp(levelTarget / ((float)Math.Sqrt(levelRms) + 1e-6f), 0.25f, 4f);
                levelGain += (target - levelGain) * LevelRide;
                l *= levelGain; r *= levelGain;
            }

            // Boosts can pass full scale; the output never does.
            x[2 * i] = Math.Clamp(l, -1f, 1f);
            x[2 * i + 1] = Math.Clamp(r, -1f, 1f);
        }
    }

    private sealed class Settings
    {
        public bool EqOn, Mono, Night, Level;
        public float Preamp = 1f, Balance;
    }
}
