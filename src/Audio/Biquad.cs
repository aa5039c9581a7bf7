/*
 * A second-order filter. HighPass or Peak sets the coefficients, and Run applies them one sample
 * at a time while keeping two state values between calls. The default b0 = 1 passes the signal
 * unchanged until one of them is called.
 */
using System;

namespace SoundManager.Audio;

/// <summary>Direct form II transposed biquad.</summary>
internal sealed class Biquad
{
    float b0 = 1, b1, b2, a1, a2, z1, z2;

    public void HighPass(int rate, double hz, double q)
    {
        double w = 2 * Math.PI * hz / rate, cos = Math.Cos(w), al = Math.Sin(w) / (2 * q);
        double n = 1 + al;
        // All coefficients are divided by a0 (n), so Run never needs it.
        b0 = (float)((1 + cos) / 2 / n); b1 = (float)(-(1 + cos) / n); b2 = b0;
        a1 = (float)(-2 * cos / n); a2 = (float)((1 - al) / n);
    }

    public void Peak(int rate, double hz, double q, double db)
    {
        // A is the square root of the linear gain; the centre is capped at 0.45 × rate to keep it
        // below Nyquist.
        double A = Math.Pow(10, db / 40), w = 2 * Math.PI * Math.Min(hz, rate * 0.45) / rate,
               cos = Math.Cos(w), al = Math.Sin(w) / (2 * q);
        double n = 1 + al / A;
        b0 = (float)((1 + al * A) / n); b1 = (float)(-2 * cos / n); b2 = (float)((1 - al * A) / n);
        a1 = b1; a2 = (float)((1 - al / A) / n);
    }

    public float Run(float x)
    {
        float y = b0 * x + z1;
        z1 = b1 * x - a1 * y + z2;
        z2 = b2 * x - a2 * y;
        // Changing coefficients does not reset z1 and z2, so a filter picks up where it left off.
        if (Math.Abs(z1) < 1e-20f) z1 = 0; // denormal guard
        if (Math.Abs(z2) < 1e-20f) z2 = 0;
        return y;
    }
}
