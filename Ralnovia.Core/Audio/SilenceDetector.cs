using System;

namespace Ralnovia.Core.Audio;

/// <summary>
/// Dual-track silence detection: an adaptive noise floor and a speech-level
/// estimate together set the voice threshold. Once enough speech has been
/// heard, a run of silence at least as long as the configured seconds
/// signals a stop, at most once per recording.
///
/// Driven one PCM buffer at a time. A buffer containing a run of zero PCM
/// at least the capture-gap length still advances elapsed time but cannot
/// update the noise floor.
///
/// Level is the RMS of a 200 Hz one-pole high-passed signal over the whole
/// buffer; the filter state is carried across buffers.
/// </summary>
public sealed class SilenceDetector
{
    public const double FloorRiseAlpha = 0.02;
    public const double FloorFallAlpha = 0.25;
    public const double VoiceMultiplier = 2.5;
    public const double MinimumVoiceLevel = 0.005;

    /// <summary>
    /// Ceiling, relative to the noise floor, on levels that may still
    /// raise the floor.
    /// </summary>
    public const double FloorRiseCeiling = 1.5;
    public const double FloorRiseFreeBelow = 0.002;
    public const double SpeechCapFraction = 0.6;
    public const double SpeechLockEscapeSeconds = 15;
    public const double SpeechRiseAlpha = 0.05;
    public const double SpeechFallAlpha = 0.3;
    public const int VoicedRunToEnterSpeech = 3;
    public const int QuietRunToLeaveSpeech = 2;
    public const double ArmAfterSpeechSeconds = 0.3;
    public const int InitialFloorBuffers = 5;

    public const double SilentBufferLevel = 1.0 / 32768;
    public const double CaptureGapSeconds = 0.001;
    public const double RmsHighPassHz = 200;

    // One-pole high-pass at RmsHighPassHz; its state is carried across
    // buffers.
    private readonly double _sampleRate;
    private readonly double _highPassAlpha;
    private bool _enabled;
    private double _elapsed;
    private double _noiseFloor;
    private double _speechLevel;
    private int _floorInitCount;
    private int _voicedRun;
    private int _quietRun;
    private bool _inSpeech;
    private double _speechRun;
    private bool _armed;
    private double _lastVoiceAt;
    private bool _fired;
    private double _highPassLastInput;
    private double _highPassLastOutput;
    private bool _highPassPrimed;
    private double _lastBroadbandLevel;
    private double _lastLevel;
    private bool _lastWasCaptureGap;
    private double _silenceSeconds = 10;

    public SilenceDetector(double sampleRate)
    {
        // Zero, a negative rate or NaN falls back to 16000.
        double rate = sampleRate > 0 ? sampleRate : 16000;
        _sampleRate = rate;
        // One-pole high-pass coefficient: RC / (RC + dt).
        _highPassAlpha = (1 / (2 * Math.PI * RmsHighPassHz)) / (1 / (2 * Math.PI * RmsHighPassHz) + 1 / rate);
    }

    /// <summary>
    /// Configures detection for one recording. Mutable state starts clean
    /// every time.
    /// </summary>
    public void Configure(bool enabled, double seconds)
    {
        // Unlike Update, this clears the floor, the speech estimate and the stop latch.
        Reset();
        _enabled = enabled;
        _silenceSeconds = seconds;
    }

    public void Update(bool enabled, double seconds)
    {
        // Keeps all state, so the setting can change mid-recording. A stop already fired stays
        // fired.
        _enabled = enabled;
        _silenceSeconds = seconds;
    }

    /// <summary>
    /// Clears all detection and filter state.
    /// </summary>
    public void Reset()
    {
        _elapsed = 0;
        _noiseFloor = 0;
        _speechLevel = 0;
        _floorInitCount = 0;
        _voicedRun = 0;
        _quietRun = 0;
        _inSpeech = false;
        _speechRun = 0;
        _armed = false;
        _lastVoiceAt = 0;
        _fired = false;
        _highPassLastInput = 0;
        _highPassLastOutput = 0;
        _highPassPrimed = false;
        _lastBroadbandLevel = 0;
        _lastLevel = 0;
        _lastWasCaptureGap = false;
    }

    /// <summary>Whether speech has been heard in a way that arms silence detection.</summary>
    public bool HasSpokenOnce => _armed;
    public double NoiseFloorLevel => _noiseFloor;
    public double SpeechLevelEstimate => _speechLevel;
    public bool IsInSpeech => _inSpeech;
    public double LastMeasuredLevel => _lastLevel;
    public double LastBroadbandMeasurement => _lastBroadbandLevel;
    public bool SpeechLockEscaped => _inSpeech && _speechRun >= SpeechLockEscapeSeconds;

    public double VoiceThreshold
    {
        get
        {
            double threshold = _noiseFloor * VoiceMultiplier;
            // With a floor of 0.004, 2.5 times gives 0.01. A speech level of 0.012 caps that at
            // 0.0072, which stays above the 0.005 minimum. Once the lock has escaped, the cap is
            // dropped.
            return Math.Max(_speechLevel > 0 && !SpeechLockEscaped
                ? Math.Min(threshold, _speechLevel * SpeechCapFraction)
                : threshold, MinimumVoiceLevel);
        }
    }

    /// <summary>
    /// Folds one int16 PCM buffer through the detector and filter state.
    /// Returns true for the one buffer on which a silence stop should be
    /// requested; the latch guarantees at most one such return per
    /// recording. A buffer containing a zero run at least the capture-gap
    /// length still advances elapsed time but does not touch the noise
    /// floor.
    /// </summary>
    public bool Consume(short[] samples, int frames)
    {
        // After a stop fires, every buffer is ignored until Configure or Reset.
        if (!_enabled || _fired || frames <= 0) return false;
        if (!_highPassPrimed)
        {
            // Fresh start: the filter's history is the first sample, so the
            // first edge does not read as a step.
            _highPassPrimed = true;
            // frames is at least 1 here, so the first sample exists.
            _highPassLastInput = samples[0];
        }
        double squaredSum = 0, broadbandSquaredSum = 0;
        double lastInput = _highPassLastInput, filtered = _highPassLastOutput;
        int zeroRun = 0, maximumZeroRun = 0;
        for (int i = 0; i < frames; i++)
        {
            short value = samples[i];
            if (value == 0)
            {
                zeroRun++;
                if (zeroRun > maximumZeroRun) maximumZeroRun = zeroRun;
            }
            else
            {
                zeroRun = 0;
            }
            double current = value;
            // y[n] = a * (y[n-1] + x[n] - x[n-1]).
            double output = _highPassAlpha * (filtered + current - lastInput);
            lastInput = current;
            filtered = output;
            squaredSum += output * output;
            broadbandSquaredSum += current * current;
        }
        _highPassLastInput = lastInput;
        _highPassLastOutput = filtered;
        // Dividing by 32768 puts full scale near 1.0.
        _lastBroadbandLevel = Math.Sqrt(broadbandSquaredSum / frames) / 32768;
        // At 16000 Hz the gap is 16 frames, and never fewer than 1 frame.
        _lastWasCaptureGap = maximumZeroRun >= CaptureGapFrames(_sampleRate);
        return Fold(Math.Sqrt(squaredSum / frames) / 32768, frames / _sampleRate);
    }

    /// <summary>
    /// Level-duration entry for consumers without buffers. A level at or
    /// under the silent-buffer level does not update the floor, while its
    /// duration still advances the clock.
    /// </summary>
    public bool Consume(double level, double duration)
    {
        // This path has no samples, so a broadband level or gap flag left by an earlier buffer
        // must not carry over.
        _lastBroadbandLevel = 0;
        _lastWasCaptureGap = false;
        return Fold(level, duration);
    }

    private bool Fold(double level, double duration)
    {
        // Recorded even when disabled or latched, so the reported level stays current.
        _lastLevel = level;
        if (!_enabled || _fired || duration <= 0) return false;
        _elapsed += duration;

        // SilentBufferLevel is one step of int16 full scale.
        bool floorUpdated = level > SilentBufferLevel && !_lastWasCaptureGap;
        if (_floorInitCount < InitialFloorBuffers && floorUpdated)
        {
            // The opening floor is the minimum of the first usable buffers.
            _noiseFloor = _floorInitCount == 0 ? level : Math.Min(_noiseFloor, level);
            _floorInitCount++;
        }

        double threshold = VoiceThreshold;
        // The threshold comes from the state before this buffer, so a loud buffer is judged before
        // it raises the speech estimate.
        bool voiced = level >= threshold;
        if (voiced)
        {
            _voicedRun++;
            _quietRun = 0;
            _lastVoiceAt = _elapsed;
        }
        else
        {
            _quietRun++;
            _voicedRun = 0;
        }

        if (voiced)
        {
            if (_speechLevel <= 0)
            {
                // The first voiced buffer seeds the speech estimate directly.
                _speechLevel = level;
            }
            else
            {
                // The estimate drops at 0.3 but climbs at 0.05, so one loud burst barely lifts the
                // cap.
                double alpha = level < _speechLevel ? SpeechFallAlpha : SpeechRiseAlpha;
                _speechLevel += alpha * (level - _speechLevel);
            }
        }

        if (_inSpeech)
        {
            if (voiced)
            {
                _speechRun += duration;
            }
            else if (_quietRun >= QuietRunToLeaveSpeech)
            {
                // Read before _inSpeech is cleared, because SpeechLockEscaped depends on it. After
                // an escape the speech estimate starts over.
                bool escaped = SpeechLockEscaped;
                _inSpeech = false;
                _speechRun = 0;
                if (escaped) _speechLevel = 0;
            }
        }
        else if (voiced && _voicedRun >= VoicedRunToEnterSpeech)
        {
            _inSpeech = true;
            // The entry run's buffers count as speech time.
            _speechRun = duration * VoicedRunToEnterSpeech;
        }

        if (_inSpeech && !_armed && _speechRun >= ArmAfterSpeechSeconds)
            _armed = true;

        // Only silence outside a speech event, or an escaped speech lock,
        // moves the noise floor.
        if (floorUpdated && (!_inSpeech && !voiced || SpeechLockEscaped))
        {
            if (level < _noiseFloor)
            {
                _noiseFloor += FloorFallAlpha * (level - _noiseFloor);
            }
            else if (SpeechLockEscaped || level < Math.Max(_noiseFloor * FloorRiseCeiling,
                FloorRiseFreeBelow))
            {
                // A sustained noise shift is followed slowly, up to the
                // rise ceiling.
                _noiseFloor += FloorRiseAlpha * (level - _noiseFloor);
            }
        }

        // The silence clock runs from the last voiced buffer, and no stop is taken while speech is
        // still in progress.
        if (!_armed || _inSpeech) return false;
        if (_elapsed - _lastVoiceAt < _silenceSeconds) return false;
        _fired = true;
        return true;
    }

    private static int CaptureGapFrames(double sampleRate)
        => Math.Max(1, (int)Math.Round(CaptureGapSeconds * sampleRate,
            MidpointRounding.AwayFromZero));

    /// <summary>
    /// The capture-gap predicate on its own: true when the buffer holds
    /// non-zero samples and no zero run of at least the capture-gap length.
    /// </summary>
    public static bool IsCaptureAudible(short[] samples, int frames, double sampleRate)
    {
        // An empty buffer is not audible, and neither is an all-zero buffer shorter than the gap.
        if (frames <= 0) return false;
        int gap = CaptureGapFrames(sampleRate);
        int zeroRun = 0;
        bool audible = false;
        for (int i = 0; i < frames; i++)
        {
            if (samples[i] == 0)
            {
                // A zero run this long is a capture gap.
                if (++zeroRun >= gap) return false;
            }
            else
            {
                zeroRun = 0;
                audible = true;
            }
        }
        return audible;
    }
}
