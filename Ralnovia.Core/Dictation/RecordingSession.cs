using Ralnovia.Core.Audio;

namespace Ralnovia.Core.Dictation;

/// <summary>
/// One recording's mic counterpart to <see cref="InsertionOutcome"/>.
///
/// Owns the WAV file while capturing: every callback batch is written
/// through the silence detector and the WAV writer under the same lock the
/// stop path takes, so stopping can never lose a captured frame or double
/// one. Batches are owned by the recorder, never pooled
/// (<see cref="Bridge.Audio.AudioRecorder"/>), so fanning one out to more
/// consumers — the live-words preview loop, and eventually a persistent
/// meter — never copies.
/// </summary>
public sealed class RecordingSession : IDisposable
{
    public event Action? FirstAudible;
    public event Action? SilenceElapsed;
    public event Action<double>? LevelMeasured;

    /// <summary>
    /// Every batch after dictation's own cleanup (gain + noise gate), on the
    /// capture thread, under the same lock as the WAV. This — not the raw
    /// device callback — is what the listening display scores, so the meter
    /// shows the voice the engine decodes and the noise gate falls silent when
    /// the bed is gated out.
    /// </summary>
    public event Action<short[], int>? CleanedFrames;

    private readonly DictationInputCleanup _cleanup;
    private readonly SilenceDetector _silence;
    private readonly SilenceDetector _speech;
    private readonly object _gate = new();
    private readonly short[] _tail;
    private int _tailStart;
    private int _tailCount;
    private readonly WavFileWriter _writer;
    private readonly int _sampleRate;
    private bool _closed;
    private bool _audibleOnce;
    private short[] _scratch = new short[4096];

    /// <summary>6 s, not 5: the preview loop adds at most four words of left context.</summary>
    public const double PreviewTailSeconds = 6;

    public RecordingSession(string wavPath, int sampleRate, bool autoStopOnSilence, double silenceSeconds)
    {
        WavPath = wavPath;
        _sampleRate = sampleRate;
        _cleanup = new DictationInputCleanup(sampleRate);
        _silence = new SilenceDetector(sampleRate);
        _silence.Configure(autoStopOnSilence, silenceSeconds);
        // Speech is judged on the raw capture by a second detector that only
        // remembers whether anyone has spoken yet.
        _speech = new SilenceDetector(sampleRate);
        _speech.Configure(true, 3600); // floor state, never times out
        // 6 s of samples, e.g. 96000 at 16 kHz.
        _tail = new short[sampleRate * (int)PreviewTailSeconds];
        Directory.CreateDirectory(Path.GetDirectoryName(wavPath)!);
        _writer = new WavFileWriter(wavPath, sampleRate);
    }

    public string WavPath { get; }

    public double DurationSeconds
    {
        get { lock (_gate) return _writer.DurationSeconds; }
    }

    public void Append(short[] samples, int count)
    {
        bool audibleNow = false;
        bool silenceElapsed;
        double level;
        lock (_gate)
        {
            if (_closed || count <= 0) return;

            if (!_audibleOnce && SilenceDetector.IsCaptureAudible(samples, count, _sampleRate))
            {
                _audibleOnce = true;
                audibleNow = true;
            }
            silenceElapsed = _silence.Consume(samples, count);
            _speech.Consume(samples, count);

            // The buffer only grows. Cleanup runs on this copy, so the recorder's batch stays raw
            // for the detectors above and for any other consumer.
            if (_scratch.Length < count) _scratch = new short[count];
            Array.Copy(samples, _scratch, count);
            _cleanup.Process(_scratch, count);
            _writer.Append(_scratch, count);
            KeepTail(_scratch, count);
            // Handlers get the reused scratch buffer, which the next batch overwrites, so they
            // must copy anything they keep past the call.
            CleanedFrames?.Invoke(_scratch, count);

            double sumSquares = 0;
            for (int i = 0; i < count; i++) sumSquares += _scratch[i] * (double)_scratch[i];
            // RMS scaled to full scale: a full-scale -32768 batch gives exactly 1.0. count is at
            // least 1 here, so the division is safe.
            level = Math.Sqrt(sumSquares / count) / 32768.0;
        }

        // Events fire outside the lock so a handler that takes its own locks or calls back into
        // this session can't deadlock the capture thread; audibleNow was set under the lock, so
        // FirstAudible fires at most once.
        if (audibleNow) FirstAudible?.Invoke();
        LevelMeasured?.Invoke(level);
        if (silenceElapsed) SilenceElapsed?.Invoke();
    }

    /// <summary>
    /// Whether the capture has held speech yet this recording. The
    /// listening display keys on it so its first draft waits for a real phrase
    /// rather than the start of the mic callback.
    /// </summary>
    public bool HasSpokenOnce
    {
        get { lock (_gate) return _speech.HasSpokenOnce; }
    }

    /// <summary>The capture rate; what <see cref="SnapshotTail"/>'s samples play at.</summary>
    public int SampleRate => _sampleRate;

    /// <summary>
    /// A copy of the most recent <see cref="PreviewTailSeconds"/> of the
    /// capture, in time order. Copying under the gate keeps the recorder's
    /// next callback from overwriting samples a preview pass is still
    /// encoding, and bounds how long Append waits behind a preview pass.
    /// </summary>
    public short[] SnapshotTail()
    {
        lock (_gate)
        {
            var snapshot = new short[_tailCount];
            // The snapshot may wrap: with a 96000-sample ring, start 95000 and count 96000, it
            // copies 1000 samples from the end, then 95000 from index 0.
            int first = Math.Min(_tailCount, _tail.Length - _tailStart);
            Array.Copy(_tail, _tailStart, snapshot, 0, first);
            Array.Copy(_tail, 0, snapshot, first, _tailCount - first);
            return snapshot;
        }
    }

    private void KeepTail(short[] samples, int count)
    {
        // A callback larger than the ring keeps only its own most recent samples; every earlier one would have been overwritten anyway.
        for (int i = Math.Max(0, count - _tail.Length); i < count; i++)
        {
            // The ring fills until full, then drops its oldest sample by moving the start forward.
            if (_tailCount < _tail.Length) _tailCount++;
            else _tailStart = (_tailStart + 1) % _tail.Length;
            _tail[(_tailStart + _tailCount - 1) % _tail.Length] = samples[i];
        }
    }

    /// <summary>Stop accepting samples and close the WAV. Idempotent; the callback thread may still deliver one more batch.</summary>
    public void Finish()
    {
        lock (_gate)
        {
            if (_closed) return;
            // Set before closing the writer so a late callback batch returns early in Append
            // instead of writing to a closed file.
            _closed = true;
            _writer.Finish();
        }
    }

    public void Dispose()
    {
        Finish();
        _writer.Dispose();
    }
}
