using System;

namespace Ralnovia.Core.Audio;

/// <summary>
/// High-pass filter applied to audio handed to speech recognition.
///
/// Biquad high-pass, 12 dB/octave: 60 Hz cutoff, Q = 1/sqrt(2)
/// (Butterworth). The y[n-1], y[n-2] recurrence is state carried across
/// buffer boundaries; the first sample primes the input history.
/// </summary>
public sealed class DictationInputCleanup
{
    /// <summary>
    /// -3 dB cutoff of the Butterworth high-pass, in hertz.
    /// </summary>
    public const double HighPassHz = 60;

    /// <summary>
    /// Biquad coefficients are fixed per sample rate; the x and y fields carry the history between
    /// calls and buffers.
    /// </summary>
    private readonly double _b0, _b1, _b2, _a1, _a2;
    private double _x1, _x2, _y1, _y2;
    private bool _primed;

    public DictationInputCleanup(double sampleRate)
    {
        // A non-positive rate falls back to 16000 Hz, so the cutoff angle stays finite and
        // positive.
        double rate = sampleRate > 0 ? sampleRate : 16000;
        double angularCutoff = 2 * Math.PI * HighPassHz / rate;
        double cosine = Math.Cos(angularCutoff);
        // alpha = sin(w) / (2Q) with Q = 1/sqrt(2). At 16000 Hz, w = 2π·60/16000 ≈ 0.0236 rad.
        double alpha = Math.Sin(angularCutoff) / (2 * (1 / Math.Sqrt(2)));
        double norm = 1 + alpha;
        _b0 = (1 + cosine) / 2 / norm;
        _b1 = -(1 + cosine) / norm;
        _b2 = (1 + cosine) / 2 / norm;
        _a1 = -2 * cosine / norm;
        _a2 = (1 - alpha) / norm;
    }

    private double Step(double x)
    {
        // b0 + b1 + b2 is zero, so priming both inputs with the first sample makes the first
        // output exactly 0 instead of a step transient.
        if (!_primed)
        {
            _primed = true;
            _x1 = x;
            _x2 = x;
        }
        double y = _b0 * x + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
        _x2 = _x1;
        _x1 = x;
        _y2 = _y1;
        _y1 = y;
        return y;
    }

    /// <summary>Cleans int16 PCM in place; no copy.</summary>
    public void Process(short[] samples, int count)
    {
        for (int i = 0; i < count; i++)
        {
            // Round first, then clamp, because filter overshoot can exceed int16 range before the
            // cast.
            double filtered = Math.Round(Step(samples[i]), MidpointRounding.AwayFromZero);
            samples[i] = (short)Math.Max(short.MinValue,
                Math.Min(short.MaxValue, filtered));
        }
    }

    /// <summary>Cleans float32 PCM into a fresh array.</summary>
    public float[] Process(float[] samples)
    {
        // This overload shares filter state with the int16 one, so mixing them continues one
        // history.
        var cleaned = new float[samples.Length];
        for (int i = 0; i < samples.Length; i++)
            cleaned[i] = (float)Step(samples[i]);
        return cleaned;
    }
}
