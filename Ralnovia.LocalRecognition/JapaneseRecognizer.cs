/*
 * Turns streamed 16 kHz audio into Japanese text in two passes: a shared Vosk model gives quick
 * online words and a live preview, and a sherpa-onnx offline transducer re-decodes speech spans
 * found by Silero VAD. JapaneseRecognizer loads both models once and hands each recording from
 * Begin its own Vosk recognizer and VAD, plus the Correct delegate, which decodes under one lock
 * shared with hint swaps and disposal. A recording is used as Begin, then repeated Accept calls,
 * then FinishAsync, then Dispose. Accept queues copied spans on a chain of background
 * continuations, and FinishAsync drains that chain and merges the online words with the
 * corrections.
 */
using System.Diagnostics;
using System.Linq;
using Ralnovia.Core.Audio;
using Ralnovia.Core.Recognition;
using Ralnovia.Core.Text;
using SherpaOnnx;
using Vosk;
using VoskModel = Vosk.Model;
using VoskRecognizer = Vosk.VoskRecognizer;

namespace Ralnovia.LocalRecognition;

/// <summary>Recognize Japanese speech with Vosk's streamed online words, then asynchronously replace speech spans with offline RNN-T results. Speech boundaries come from Silero VAD.</summary>
public sealed class JapaneseRecognizer : IDisposable
{
    /// <summary>
    /// One Vosk model shared by every recording; each JapaneseRecording builds its own recognizer
    /// on it.
    /// </summary>
    private readonly VoskModel _online;
    /// <summary>
    /// Swapped by UseHints and read by Correct, both under _correctionGate, so a decode in progress
    /// always finishes on the recognizer it started with.
    /// </summary>
    private OfflineRecognizer _corrector;
    private readonly string _vadPath;
    private readonly string _cpuProvider;
    private readonly string _correctorDirectory;
    /// <summary>
    /// Vocabulary of the offline model, taken from tokens.txt without the trailing id field;
    /// HotwordLines uses it to reject hints the model cannot spell.
    /// </summary>
    private readonly HashSet<string> _tokens;
    /// <summary>
    /// _hints is the hotword text of the committed recognizer and _wantedHints the latest request;
    /// they differ only while a background load is pending or after it has been superseded.
    /// </summary>
    private string _hints;
    private string _wantedHints;
    private bool _disposed;
    public double OnlineLoadMilliseconds { get; }
    public double CorrectionLoadMilliseconds { get; }
    const float HintScore = 1.5F;
    const int MaximumHints = 1000;
    /// <summary>
    /// Quiet audio is scaled toward this peak: a peak of 0.1 gets gain 5, while a peak of 0.01
    /// would need 50 and is capped at 20, reaching only 0.2.
    /// </summary>
    const float QuietPeak = 0.5F;
    const float MaximumGain = 20;
    /// <summary>
    /// Guards _corrector, _hints, _wantedHints and _disposed, and is held for the whole of every
    /// offline decode.
    /// </summary>
    readonly object _correctionGate = new();
    public JapaneseRecognizer(string modelDirectory, IReadOnlyList<string> hints = null)
    {
        var config = Path.Combine(AppContext.BaseDirectory, "local-speech-cpu.config");
        if (!File.Exists(config)) throw new FileNotFoundException("Local recognition CPU configuration is missing", config);
        // The configuration path travels inside the provider string handed to both the offline
        // recognizer and each recording's VAD.
        _cpuProvider = "cpu:" + config;
        Vosk.Vosk.SetLogLevel(-1);
        var load = Stopwatch.StartNew();
        _online = new VoskModel(Path.Combine(modelDirectory, LocalJapaneseModels.VoskDirectory));
        OnlineLoadMilliseconds = load.Elapsed.TotalMilliseconds;
        load.Restart();
        _correctorDirectory = Path.Combine(modelDirectory, "reazon");
        // A line such as "あ 123" yields "あ"; a line with no space or tab after its first character
        // is kept whole.
        _tokens = new(File.ReadLines(Path.Combine(_correctorDirectory, "tokens.txt")).Select(line =>
        {
            var separator = line.LastIndexOfAny(new[] { ' ', '\t' });
            return separator > 0 ? line[..separator] : line;
        }), StringComparer.Ordinal);
        // Both fields start equal, so a later UseHints call with the same hint list does nothing.
        _hints = _wantedHints = HotwordLines(hints);
        _corrector = Corrector(_hints);
        CorrectionLoadMilliseconds = load.Elapsed.TotalMilliseconds;
        _vadPath = Path.Combine(modelDirectory, "silero_vad.onnx");
        // Warm the online, VAD and offline engines once so the first real recording does not pay their start-up cost.
        load.Restart();
        using var warmup = Begin();
        // Half a second of zeros exercises Vosk and the VAD, but may close no speech segment, so
        // the next line calls Correct directly to warm the offline decoder.
        warmup.Accept(new short[16000 / 2], 16000 / 2);
        warmup.FinishAsync(default).GetAwaiter().GetResult();
        // A second of zeros has peak 0, so the gain step is skipped.
        Correct(new float[16000]);
        FirstUseMilliseconds = load.Elapsed.TotalMilliseconds;
    }

    public double FirstUseMilliseconds { get; }

    /// <summary>
    /// Without hotwords it uses greedy search. With them it writes a uniquely named temporary file
    /// and switches to modified beam search with HintScore. The file is deleted whether
    /// construction returns or throws.
    /// </summary>
    private OfflineRecognizer Corrector(string hotwordLines)
    {
        var config = new OfflineRecognizerConfig();
        config.ModelConfig.Tokens = Path.Combine(_correctorDirectory, "tokens.txt");
        config.ModelConfig.Transducer.Encoder = Path.Combine(_correctorDirectory, "encoder-epoch-99-avg-1.int8.onnx");
        config.ModelConfig.Transducer.Decoder = Path.Combine(_correctorDirectory, "decoder-epoch-99-avg-1.int8.onnx");
        config.ModelConfig.Transducer.Joiner = Path.Combine(_correctorDirectory, "joiner-epoch-99-avg-1.int8.onnx");
        config.ModelConfig.NumThreads = 2;
        config.ModelConfig.Provider = _cpuProvider;
        config.DecodingMethod = "greedy_search";
        if (hotwordLines.Length == 0) return new(config);
        var hotwords = Path.Combine(Path.GetTempPath(), "ralnovia-hints-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(hotwords, hotwordLines);
        try
        {
            config.DecodingMethod = "modified_beam_search";
            config.HotwordsFile = hotwords;
            config.HotwordsScore = HintScore;
            return new(config);
        }
        finally { File.Delete(hotwords); }
    }

    /// <summary>
    /// Each hint is split into runes with whitespace dropped, so "東 京" and "東京" both become "東 京".
    /// A hint is kept only if it has 2 to 40 runes and each rune is a model token. Duplicates are
    /// dropped, collection stops at 1000 lines, and the text ends with a newline. An empty string
    /// means no hotwords, which Corrector treats as greedy search.
    /// </summary>
    private string HotwordLines(IReadOnlyList<string> hints)
    {
        if (hints == null) return "";
        var lines = new List<string>();
        foreach (var hint in hints)
        {
            var graphemes = hint.EnumerateRunes().Where(r => !System.Text.Rune.IsWhiteSpace(r)).Select(r => r.ToString()).ToArray();
            if (graphemes.Length is < 2 or > 40) continue;
            // Skip hints containing characters absent from the offline model's vocabulary.
            if (!graphemes.All(_tokens.Contains)) continue;
            var sequence = string.Join(" ", graphemes);
            if (!lines.Contains(sequence)) lines.Add(sequence);
            if (lines.Count == MaximumHints) break;
        }
        return lines.Count == 0 ? "" : string.Join("\n", lines) + "\n";
    }

    /// <summary>Apply a new hint vocabulary without blocking recording. A newer request supersedes an unfinished one, and a failed load keeps the previously committed recognizer. Native load and first decode happen on a background thread.</summary>
    public void UseHints(IReadOnlyList<string> hints)
    {
        // Built outside the lock; the string == below compares by value, so an identical list is
        // detected as a repeat.
        var lines = HotwordLines(hints);
        lock (_correctionGate)
        {
            // A repeat of the latest request, or a call after Dispose, starts no load.
            if (_disposed || lines == _wantedHints) return;
            _wantedHints = lines;
        }
        // Loading runs on its own background thread at below-normal priority so recording and
        // decoding continue on the old recognizer meanwhile.
        var load = new Thread(() =>
        {
            OfflineRecognizer replacement = null;
            try
            {
                replacement = Corrector(lines);
                using var first = replacement.CreateStream();
                // Decode 2.8 seconds of silence so a recognizer that cannot decode is never published.
                first.AcceptWaveform(16000, new float[16000 * 28 / 10]);
                replacement.Decode(first);
                lock (_correctionGate)
                {
                    // A newer request or Dispose makes this load stale; the finally block then
                    // disposes the unused replacement.
                    if (_disposed || lines != _wantedHints) return;
                    (_corrector, replacement) = (replacement, _corrector);
                    _hints = lines;
                }
            }
            catch (Exception)
            { lock (_correctionGate) if (_wantedHints == lines) _wantedHints = _hints; }
            finally { replacement?.Dispose(); }
        }) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "ralnovia-hints" };
        load.Start();
    }

    public JapaneseRecording Begin()
    {
        lock (_correctionGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Correct is passed as a delegate, so each piece is decoded by whichever recognizer is
            // committed when it runs.
            return new(_online, _vadPath, _cpuProvider, Correct);
        }
    }

    /// <summary>Pad each utterance with silence and raise quiet audio toward a fixed peak, with bounded gain, before offline decoding.</summary>
    private string Correct(float[] samples)
    {
        // Holding the lock for the whole decode serializes corrections across all recordings and
        // makes UseHints swaps and Dispose wait.
        lock (_correctionGate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Surround the utterance with 0.9 seconds of silence on each side.
            var surrounded = new float[samples.Length + 28800];
            Array.Copy(samples, 0, surrounded, 14400, samples.Length);
            float peak = 0;
            foreach (var sample in samples) peak = Math.Max(peak, Math.Abs(sample));
            // Silent input (peak 0) and input already at or above QuietPeak are decoded unscaled.
            if (peak > 0 && peak < QuietPeak)
            {
                var gain = Math.Min(QuietPeak / peak, MaximumGain);
                // Only the copied utterance is scaled; the padding is zero anyway.
                for (var i = 14400; i < 14400 + samples.Length; i++) surrounded[i] *= gain;
            }
            using var stream = _corrector.CreateStream();
            stream.AcceptWaveform(16000, surrounded);
            _corrector.Decode(stream);
            return stream.Result.Text;
        }
    }

    /// <summary>
    /// Taking the lock waits for a running decode; a later Correct throws ObjectDisposedException,
    /// which QueuePiece counts as a failure.
    /// </summary>
    public void Dispose()
    {
        lock (_correctionGate)
        {
            if (_disposed) return;
            _disposed = true;
            _corrector.Dispose();
            _online.Dispose();
        }
    }
}

/// <summary>
/// AudioSeconds comes from the number of samples accepted; all timings are in milliseconds.
/// </summary>
public sealed record JapaneseRecognitionResult(string Text, double AudioSeconds, double OnlineMilliseconds, double CorrectionMilliseconds, int CorrectionsAccepted, int CorrectionsRejected, int LongUtterancesSkipped, int CorrectionFailures, double FinalizeMilliseconds);

/// <summary>One recording's online state and ordered correction chain, isolated so separate recordings cannot mix recognizer state or results.</summary>
public sealed class JapaneseRecording : IDisposable
{
    private readonly VoskRecognizer _online;
    private readonly VoiceActivityDetector _vad;
    private readonly Func<float[], string> _correct;
    const int VadWindow = 512;
    /// <summary>
    /// Holds the partial VAD window between Accept calls; _vadFilled counts its valid samples.
    /// </summary>
    float[] _vadWindow = new float[VadWindow];
    int _vadFilled;
    const int Rate = 16_000;
    /// <summary>
    /// In samples: padding 3200 (0.2 s), longest piece 128000 (8 s), shortest piece 80000 (5 s),
    /// lead-in 8000 (0.5 s).
    /// </summary>
    const int Padding = Rate / 5;
    const int LongestPiece = Rate * 8;
    const int ShortestPiece = Rate * 5;
    const int LeadIn = Rate / 2;
    readonly List<SpeechWord> _words = new();
    readonly List<UtteranceCorrection> _corrections = new();
    readonly object _gate = new();
    /// <summary>
    /// Positions used with the timeline are absolute sample indices; Count is the total appended
    /// and Oldest the first index still available.
    /// </summary>
    readonly PcmTimeline _pcm = new(Rate * 20);
    /// <summary>
    /// _openFrom is -1 when no open utterance is being cut; _closedUntil ends the last closed VAD
    /// segment so open cuts never restart inside audio already queued.
    /// </summary>
    long _samples, _openFrom = -1, _closedUntil;
    double _onlineMilliseconds, _correctionMilliseconds;
    int _longSkipped, _correctionFailures;
    int _queuedCorrectionSamples;
    /// <summary>
    /// Each piece continues the previous task, so corrections run one at a time and are added in
    /// time order.
    /// </summary>
    Task _correcting = Task.CompletedTask;
    bool _openIsCut;
    public string Preview { get; private set; } = "";
    string _confirmed = "";
    /// <summary>Optional detailed trace of VAD boundaries, online words and completed corrections.</summary>
    public Action<string> Trace { get; set; }
    bool _finished, _disposed;

    internal JapaneseRecording(VoskModel model, string vadPath, string cpuProvider, Func<float[], string> correct)
    {
        _correct = correct;
        _online = new(model, Rate);
        _online.SetWords(true);
        var vad = new VadModelConfig { Provider = cpuProvider };
        vad.SileroVad.Model = vadPath;
        // Speech closes after 0.4 s of silence, needs at least 0.15 s, and is split at 15 s.
        vad.SileroVad.MinSilenceDuration = 0.4F;
        vad.SileroVad.MinSpeechDuration = 0.15F;
        vad.SileroVad.MaxSpeechDuration = 15;
        _vad = new(vad, 30);
    }

    /// <summary>Feed 16-kHz mono signed 16-bit samples. Online recognition and speech boundaries run here; corrections run in order on a background task.</summary>
    public void Accept(short[] samples, int count)
    {
        if (_finished || _disposed) throw new InvalidOperationException("Recording is closed");
        var online = Stopwatch.StartNew();
        // A true result means Vosk finalized an utterance, so its words are appended and the
        // confirmed text rebuilt.
        if (_online.AcceptWaveform(samples, count))
        {
            AddResult(_online.Result());
            _confirmed = JapaneseTokenSpacing.Clean(string.Join(" ", _words.Select(w => w.Text)));
        }
        var previousHalfSecond = _samples / (Rate / 2);
        _samples += count;
        // The preview is refreshed only when the total crosses a half-second boundary: going from
        // 7900 to 8100 samples crosses 8000 and refreshes.
        if (_samples / (Rate / 2) != previousHalfSecond)
            Preview = Written(JapaneseTokenSpacing.Clean(_confirmed + " " + OnlineSpeechResults.PartialText(_online.PartialResult())));
        _onlineMilliseconds += online.Elapsed.TotalMilliseconds;
        var floats = new float[count];
        // Scales signed 16-bit samples into [-1, 1) for the timeline and VAD.
        for (var i = 0; i < count; i++) floats[i] = samples[i] / 32_768F;
        _pcm.Append(floats);
        FeedVad(floats);
        // Cut a long open utterance into bounded pieces while speech continues.
        CutOpenUtterance();
    }

    /// <summary>Feed Silero VAD in its 512-sample windows and queue every completed speech segment.</summary>
    private void FeedVad(ReadOnlySpan<float> samples)
    {
        // With 300 samples buffered and 1000 new ones, 212 complete one window, the next 512 a
        // second, and 276 stay buffered.
        while (samples.Length > 0)
        {
            var fill = Math.Min(VadWindow - _vadFilled, samples.Length);
            samples[..fill].CopyTo(_vadWindow.AsSpan(_vadFilled));
            _vadFilled += fill;
            samples = samples[fill..];
            if (_vadFilled < VadWindow) return;
            _vad.AcceptWaveform(_vadWindow);
            _vadFilled = 0;
            QueueCorrections();
        }
    }

    private void QueueCorrections()
    {
        while (!_vad.IsEmpty())
        {
            var segment = _vad.Front();
            _vad.Pop();
            var from = segment.Start;
            var to = from + segment.Samples.Length;
            Trace?.Invoke(FormattableString.Invariant($"utterance {from / (double)Rate:F2}-{to / (double)Rate:F2}"));
            // Pieces may already have been cut from this segment while it was open; continue from the last cut so no audio is queued twice.
            var cutStart = _openIsCut && _openFrom > from;
            if (cutStart) from = _openFrom;
            _openFrom = -1;
            _openIsCut = false;
            _closedUntil = to;
            if (from < to) QueueSpan(from, to, cutStart);
        }
    }

    private void CutOpenUtterance()
    {
        // Outside speech there is nothing to cut, so the open state is reset.
        if (!_vad.IsSpeechDetected())
        {
            _openFrom = -1;
            _openIsCut = false;
            return;
        }
        if (_openFrom < 0)
        {
            // Starts half a second back, but never before the last closed segment or the oldest
            // retained sample.
            _openFrom = Math.Max(_closedUntil, Math.Max(_pcm.Oldest, _pcm.Count - LeadIn));
            _openIsCut = false;
        }
        while (_pcm.Count - _openFrom >= LongestPiece && _openFrom >= _pcm.Oldest)
        {
            // With _openFrom 0 and Count 128000, the cut is sought between 80000 and 124800, so
            // each piece lasts 5 to 8 s while speech continues.
            var cut = QuietestPoint(_openFrom + ShortestPiece, _pcm.Count - Padding);
            QueuePiece(_openFrom, cut, _openIsCut, true);
            _openFrom = cut;
            _openIsCut = true;
        }
    }

    private void QueueSpan(long from, long to, bool cutStart)
    {
        // A closed 20 s span (320000 samples) yields cut pieces of 5 to 8 s until at most 8 s
        // remain, and that last piece keeps the closing padding.
        while (to - from > LongestPiece)
        {
            var cut = QuietestPoint(from + ShortestPiece, Math.Min(from + LongestPiece, to - Padding));
            QueuePiece(from, cut, cutStart, true);
            from = cut;
            cutStart = true;
        }
        QueuePiece(from, to, cutStart, false);
    }

    /// <summary>Choose the middle of the quietest 60-ms window, stepped every 10 ms, by energy instead of taking the first sample below a fixed threshold.</summary>
    private long QuietestPoint(long low, long high)
    {
        // When clamping leaves low above high, the early return below gives low.
        low = Math.Max(low, _pcm.Oldest);    // an overlong utterance may no longer be fully available
        // 960-sample window (60 ms) stepped by 160 samples (10 ms); the running sum of squares
        // adds the newest sample and drops the one leaving the window.
        const int window = Rate * 60 / 1000;
        const int hop = Rate / 100;
        if (high - low <= window) return Math.Max(low, high);
        var samples = _pcm.Copy(low, high);
        double energy = 0, best = double.MaxValue;
        int bestIndex = 0;
        for (var i = 0; i < samples.Length; i++)
        {
            energy += samples[i] * samples[i];
            if (i >= window) energy -= samples[i - window] * samples[i - window];
            if (i >= window - 1 && (i - window + 1) % hop == 0 && energy < best)
            {
                best = energy;
                bestIndex = i - window + 1;
            }
        }
        // Returns the centre of the quietest window, 480 samples past its start.
        return low + bestIndex + window / 2;
    }

    /// <summary>Queue one bounded offline correction if its audio is still retained. A failed correction leaves the online words in place.</summary>
    private void QueuePiece(long from, long to, bool cutStart, bool cutEnd)
    {
        // Pieces shorter than 2400 samples (0.15 s) are dropped.
        if (to - from < Rate * 0.15) return;
        // Padding is added only on VAD-boundary sides, so adjacent cut pieces do not overlap.
        var pieceFrom = cutStart ? from : Math.Max(0, from - Padding);
        var pieceTo = cutEnd ? to : Math.Min(_pcm.Count, to + Padding);
        var samplesForDecoder = (int)(pieceTo - pieceFrom);
        // The padded start is no longer retained, so the piece is counted as skipped instead of
        // decoded.
        if (pieceFrom < _pcm.Oldest)
        {
            _longSkipped++;
            return;
        }
        // Cap queued correction audio at 15 seconds so a slow decoder cannot build an unbounded backlog.
        if (Interlocked.Add(ref _queuedCorrectionSamples, samplesForDecoder) > Rate * 15)
        {
            Interlocked.Add(ref _queuedCorrectionSamples, -samplesForDecoder);
            _longSkipped++;
            return;
        }
        if (cutStart || cutEnd) Trace?.Invoke(FormattableString.Invariant($"piece {pieceFrom / (double)Rate:F2}-{pieceTo / (double)Rate:F2}"));
        var start = pieceFrom / (double)Rate;
        // The copy is taken now because the timeline may drop this audio before the continuation
        // runs.
        var owned = _pcm.Copy(pieceFrom, pieceTo);
        var duration = owned.Length / (double)Rate;
        _correcting = _correcting.ContinueWith(_ =>
        {
            var decode = Stopwatch.StartNew();
            try
            {
                // Pieces still queued at Dispose are skipped rather than decoded.
                if (Volatile.Read(ref _disposed)) return;
                var text = _correct(owned);
                Trace?.Invoke(FormattableString.Invariant($"correction {start:F2}-{start + duration:F2} [{text}]"));
                lock (_gate) _corrections.Add(new(start, start + duration, text, cutStart, cutEnd));
            }
            catch (Exception)
            { Interlocked.Increment(ref _correctionFailures); }
            finally
            {
                // Releases this piece's share of the 15-second backlog whether the decode
                // succeeded, failed or was skipped.
                Interlocked.Add(ref _queuedCorrectionSamples, -samplesForDecoder);
                lock (_gate) _correctionMilliseconds += decode.Elapsed.TotalMilliseconds;
            }
        }, TaskScheduler.Default);
    }
    public async Task<JapaneseRecognitionResult> FinishAsync(CancellationToken cancellation)
    {
        if (_finished || _disposed) throw new InvalidOperationException("Recording is closed");
        _finished = true;
        var finalizing = Stopwatch.StartNew();
        var online = Stopwatch.StartNew();
        // FinalResult returns Vosk's remaining words, which are appended before the merge.
        AddResult(_online.FinalResult());
        _onlineMilliseconds += online.Elapsed.TotalMilliseconds;
        if (_vadFilled > 0)
        {
            // The partial last window is sent as a shorter array so trailing audio reaches the
            // VAD.
            _vad.AcceptWaveform(_vadWindow.AsSpan(0, _vadFilled).ToArray());
            _vadFilled = 0;
        }
        // Flush closes any open segment so QueueCorrections queues the trailing speech.
        _vad.Flush();
        QueueCorrections();
        // Cancellation ends only the wait; queued corrections keep running.
        await _correcting.WaitAsync(cancellation).ConfigureAwait(false);
        TranscriptMergeResult merged;
        // _gate guards the correction list against a continuation still adding to it.
        lock (_gate) merged = TranscriptReconciler.Merge(_words, _corrections);
        var text = Written(merged.Text);
        Preview = text;
        return new(text, _samples / (double)Rate, _onlineMilliseconds, _correctionMilliseconds, merged.AcceptedCorrections, merged.RejectedCorrections, _longSkipped, _correctionFailures, finalizing.Elapsed.TotalMilliseconds);
    }
    /// <summary>
    /// Applies RunOnSentence, then PauseFullStop, numeral conversion and spelling normalization, in
    /// that order.
    /// </summary>
    private static string Written(string text) => JapaneseSpelling.Normalize(JapaneseNumerals.ToArabic(PauseFullStop.Mend(RunOnSentence.Mend(text))));

    private void AddResult(string json)
    {
        var before = _words.Count;
        // Only the newly parsed words are traced, each with its start and end times.
        _words.AddRange(OnlineSpeechResults.Words(json));
        if (Trace != null && _words.Count > before)
            Trace.Invoke(FormattableString.Invariant($"online at {_samples / (double)Rate:F2} ") + string.Join(" ", _words.Skip(before).Select(w => FormattableString.Invariant($"{w.Text}({w.Start:F2}-{w.End:F2})"))));
    }

    public void Dispose()
    {
        // Does not wait for the correction chain; continuations that have not started see
        // _disposed and return.
        if (_disposed) return;
        _disposed = true;
        _online.Dispose();
        _vad.Dispose();
    }
}
