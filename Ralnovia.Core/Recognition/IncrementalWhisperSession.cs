using Ralnovia.Core.Audio;
using Ralnovia.Core.Logging;
using Ralnovia.Core.Seams;

namespace Ralnovia.Core.Recognition;

// The optional incremental-recognition contract: an engine that also accepts audio
// while the recording is still running
public interface IIncrementalRecognitionSession : IRecognitionEngine
{
    // Called before the first Append; preview delivers the accumulated text wherever it is ready
    void Begin(int sampleRate, string language, string prompt, Action<string> preview, CancellationToken lifetime);

    // Runs on the capture callback thread: must stay cheap and never block the device
    void Append(short[] samples, int count);

    /// <summary>
    /// The default is already complete, so awaiting Ready never waits unless an implementation
    /// supplies its own task.
    /// </summary>
    Task Ready => Task.CompletedTask;
}

// Voiced speech is cut at quiet gaps once at least four seconds are ready, each segment is
// recognised while recording continues, and only the remaining tail is recognised after
// release. A failed segment, a changed language or prompt or an invalid configuration
// falls back to recognising the whole WAV.
public sealed class IncrementalWhisperSession : IIncrementalRecognitionSession, IDisposable
{
    public const double MinimumSegmentSeconds = 4.0, BoundarySilenceSeconds = 0.6;
    private const double QuietLevel = 0.001; // 60 dB below full-scale RMS

    private readonly object _gate = new();
    private readonly List<short> _pending = [];
    private readonly List<string> _committed = [];
    private readonly IRecognitionEngine _engine;
    private readonly string _temporaryDirectory;
    private readonly Func<bool> _configurationValid;
    private Task _active = Task.CompletedTask;
    private CancellationTokenSource? _lifetime;
    private Action<string>? _preview;
    private string _language = "", _prompt = "";
    private int _rate, _quiet;
    private int _lastVoiceEnd; // pending length at the end of the last voiced window
    private int _readyCut; // cut point inside the latest quiet gap, 0 when none is ready
    private bool _voiced, _closed, _failed, _disposed;

    public IncrementalWhisperSession(IRecognitionEngine engine, string temporaryDirectory,
        Func<bool>? configurationValid = null)
    {
        _engine = engine;
        _temporaryDirectory = temporaryDirectory;
        _configurationValid = configurationValid ?? (() => true);
    }

    public int CompletedSegments { get; private set; }
    public double BackgroundAudioSeconds { get; private set; }
    public double FinalAudioSeconds { get; private set; }
    public bool UsedFullFallback { get; private set; }

    public void Begin(int sampleRate, string language, string prompt, Action<string> preview,
        CancellationToken lifetime)
    {
        lock (_gate)
        {
            if (_lifetime != null) throw new InvalidOperationException("Recording already started");
            if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
            _rate = sampleRate; _language = language; _prompt = prompt; _preview = preview;
            _lifetime = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        }
    }

    public void Append(short[] samples, int count)
    {
        lock (_gate)
        {
            if (_closed || _failed || _lifetime == null || _lifetime.IsCancellationRequested) return;
            // Energy is measured in 20 ms windows, which is 320 samples at 16000 Hz. The floor of
            // 1 keeps the loop advancing at rates below 50 Hz.
            var step = Math.Max(1, _rate / 50);
            for (var offset = 0; offset < count; offset += step)
            {
                var counted = Math.Min(step, count - offset);
                double energy = 0;
                for (var i = offset; i < offset + counted; i++)
                {
                    _pending.Add(samples[i]);
                    energy += (double)samples[i] * samples[i];
                }
                // RMS is scaled to full scale, so with 16-bit samples a window counts as quiet
                // below an RMS of about 33.
                var quietWindow = Math.Sqrt(energy / counted) / 32768 < QuietLevel;
                // Counts consecutive quiet samples. Any voiced window resets the run.
                _quiet = quietWindow ? _quiet + counted : 0;
                _voiced |= !quietWindow;
                if (!quietWindow) _lastVoiceEnd = _pending.Count;
                // Until speech starts, only the last 200 ms are kept as lead-in, which is 3200
                // samples at 16000 Hz.
                if (!_voiced && _pending.Count > _rate / 5) _pending.RemoveRange(0, _pending.Count - _rate / 5);
                // The cut stays strictly before the newest voice so neither side clips a word
                if (_voiced && _pending.Count >= _rate * MinimumSegmentSeconds
                    && _quiet >= _rate * BoundarySilenceSeconds
                    && (_readyCut == 0 || _lastVoiceEnd > _readyCut))
                    _readyCut = _pending.Count - _rate / 5;
                // A ready cut waits here while a segment is in flight. The cut sits 200 ms before
                // the end of a gap of at least 600 ms, so the next segment starts with 200 ms of
                // silence. At 16000 Hz that needs 64000 samples pending and 9600 quiet, and the
                // cut lands at the count minus 3200.
                if (_readyCut <= 0 || !_active.IsCompleted) continue; // one segment in flight at a time
                var toCut = _readyCut;
                var segment = _pending.GetRange(0, toCut).ToArray();
                _pending.RemoveRange(0, toCut);
                // Voice positions shift left by the cut length. If no voice remains, pre-speech
                // trimming resumes.
                _lastVoiceEnd = Math.Max(0, _lastVoiceEnd - toCut);
                _voiced = _lastVoiceEnd > 0;
                // The quiet run cannot be longer than the audio still pending.
                _quiet = Math.Min(_quiet, _pending.Count);
                _readyCut = 0;
                BackgroundAudioSeconds += (double)segment.Length / _rate;
                // The segment is a copy taken under the lock, so the worker never touches
                // _pending. _lifetime is non-null here because Append returns early otherwise.
                _active = Task.Run(() => RecognizeBackgroundAsync(segment, _lifetime!.Token));
            }
        }
    }

    private async Task RecognizeBackgroundAsync(short[] segment, CancellationToken token)
    {
        try
        {
            var text = await RecognizeSegmentAsync(segment, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // An empty result counts as a failure, which stops further cutting and forces
            // whole-file recognition at the end.
            if (string.IsNullOrWhiteSpace(text)) throw new RecognitionFailedException("Empty incremental segment");
            string joined;
            lock (_gate) { _committed.Add(text); CompletedSegments++; joined = Join(_committed); }
            // Preview runs outside the lock, so a slow handler cannot hold up Append on the
            // capture thread.
            _preview?.Invoke(joined);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception error) // background failures are never fatal to the recording
        {
            // From here on Append ignores audio, and TranscribeAsync recognises the whole
            // recording again.
            lock (_gate) _failed = true;
            Log.Warn($"incremental whisper: recovering from {error.GetType().Name}");
        }
    }

    public async Task<string> TranscribeAsync(RecognitionRequest request, CancellationToken cancellation)
    {
        Task active;
        CancellationTokenSource lifetime;
        short[] tail;
        bool voiced;
        lock (_gate)
        {
            lifetime = _lifetime ?? throw new InvalidOperationException("Begin was not called");
            if (_closed) throw new InvalidOperationException("Recording already finished");
            // Closing under the same lock as Append means no sample arrives after the tail
            // snapshot.
            _closed = true;
            active = _active;
            tail = _pending.ToArray();
            _pending.Clear();
            voiced = _voiced;
        }
        // Cancelling the caller's token also cancels any background segment still running.
        using var registration = cancellation.Register(() => lifetime.Cancel());
        try
        {
            await active.WaitAsync(lifetime.Token).ConfigureAwait(false);
            lifetime.Token.ThrowIfCancellationRequested();
            // The request must match the language and prompt the segments were recognised with,
            // otherwise the segments are discarded.
            var languageChanged = request.Language != _language || request.VocabularyPrompt != _prompt;
            // Background completion is intentionally asynchronous. A cancellation that
            // arrives immediately after the wait above must still win before any
            // preview, result insertion, logging or provider request.
            lifetime.Token.ThrowIfCancellationRequested();
            cancellation.ThrowIfCancellationRequested();
            if (_failed || CompletedSegments == 0 || languageChanged || !_configurationValid())
            {
                // The whole recording is recognised again, so its full duration counts as final
                // audio.
                UsedFullFallback = true; FinalAudioSeconds = request.DurationSeconds ?? 0;
                return await _engine.TranscribeAsync(request, lifetime.Token).ConfigureAwait(false);
            }
            // A tail with no voiced window is not sent, and the committed segments are the whole
            // result.
            if (voiced)
            {
                FinalAudioSeconds = (double)tail.Length / _rate;
                var text = await RecognizeSegmentAsync(tail, lifetime.Token).ConfigureAwait(false);
                // An empty tail result discards the committed segments as well.
                if (string.IsNullOrWhiteSpace(text))
                {
                    UsedFullFallback = true;
                    return await _engine.TranscribeAsync(request, lifetime.Token).ConfigureAwait(false);
                }
                _committed.Add(text);
            }
            Log.Info(FormattableString.Invariant(
                $"incremental whisper: segments={CompletedSegments} background_audio_s={BackgroundAudioSeconds:F2} final_audio_s={FinalAudioSeconds:F2}"));
            return TranscriptCleanup.Process(Join(_committed), request.DurationSeconds);
        }
        finally
        {
            // The session is single use: after this, Begin and TranscribeAsync both throw.
            Dispose();
        }
    }

    private async Task<string> RecognizeSegmentAsync(short[] samples, CancellationToken cancellation)
    {
        // Each segment gets its own uniquely named WAV, which is deleted afterwards even on
        // failure. A failed delete is ignored so it cannot replace the result.
        Directory.CreateDirectory(_temporaryDirectory);
        var path = Path.Combine(_temporaryDirectory, "inc-" + Guid.NewGuid().ToString("N") + ".wav");
        try
        {
            using (var writer = new WavFileWriter(path, _rate)) { writer.Append(samples, samples.Length); writer.Finish(); }
            return await _engine.TranscribeAsync(new RecognitionRequest(path, _language, _prompt,
                (double)samples.Length / _rate), cancellation).ConfigureAwait(false);
        }
        finally { try { File.Delete(path); } catch (IOException) { } }
    }

    // Japanese and Chinese segments join without a space
    private string Join(IEnumerable<string> parts) =>
        string.Join(_language.StartsWith("ja", StringComparison.Ordinal) ||
                    _language.StartsWith("zh", StringComparison.Ordinal) ? "" : " ", parts.Select(p => p.Trim()));

    public void Dispose()
    {
        lock (_gate)
        {
            // A second call does nothing.
            if (_disposed) return;
            _disposed = true; _closed = true; _pending.Clear();
            _lifetime?.Cancel();
            // The token source is disposed only after the running segment finishes, because that
            // segment still observes its token.
            if (_lifetime != null) _active.ContinueWith(_ => _lifetime.Dispose(), TaskScheduler.Default);
        }
    }
}
