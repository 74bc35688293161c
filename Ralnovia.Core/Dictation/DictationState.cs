using System;
using System.Threading;
using System.Threading.Tasks;
using Ralnovia.Core.Audio;
using Ralnovia.Core.Logging;
using Ralnovia.Core.Seams;

namespace Ralnovia.Core.Dictation;

/// <summary>
/// Closed activity of the controller. <see cref="Recording"/> belongs to a
/// <see cref="DictationMode"/>: the chosen mode is sent to the daemon as a
/// per-request JSON field on stop, so no daemon or config state changes.
/// </summary>
public readonly record struct DictationPhase(
    DictationPhaseKind Kind,
    DictationMode Mode = DictationMode.Fast)
{
    /// <summary>
    /// Idle always carries the default Fast mode, so every Idle value compares equal as a record
    /// struct, whatever mode the previous recording used.
    /// </summary>
    public static DictationPhase Idle => new(DictationPhaseKind.Idle);
}

/// <summary>
/// Pure decisions over a phase with no side effects; callers carry out the outcome.
/// </summary>
public static class DictationStateMachine
{
    /// <summary>OFF starts recording; ON stops. Only Idle or ON may act — Busy disables the app's PTT routes.</summary>
    public static PressOutcome Press(DictationPhase phase)
    {
        // Any kind other than Idle and Recording maps to Busy, so a phase kind added later refuses
        // presses until it is handled here.
        return phase.Kind switch
        {
            DictationPhaseKind.Idle => PressOutcome.Start,
            DictationPhaseKind.Recording => PressOutcome.Stop,
            _ => PressOutcome.Busy,
        };
    }

    /// <summary>Stopping requested during recording. Auto-stop/hard-limit may fire at any phase regardless &mdash; callers gate it.</summary>
    public static bool CanStop(DictationPhase phase) => phase.Kind is DictationPhaseKind.Recording;

    /// <summary>Esc cancels only while recording: Idle has nothing to cancel and Busy belongs to the local pipeline.</summary>
    public static bool CancelKeyActs(DictationPhase phase) => phase.Kind is DictationPhaseKind.Recording;
}

/// <summary>
/// The one place the Settings copy and the floating label agree on what the
/// three "Listening display" choices mean: which transcript the widget may
/// show while it records, and how each choice reads in Settings.
/// </summary>
public static class ListeningDisplayPlan
{
    /// <summary>No live words while recording, neither in PTT nor in hands-free.</summary>
    public const string Instant = "instant";

    /// <summary>No draft while the key is held; live words while hands-free records.</summary>
    public const string RealtimeHandsfree = "realtime_handsfree";

    /// <summary>Live words immediately, in both PTT and hands-free.</summary>
    public const string Realtime = "realtime";

    /// <summary>
    /// Normalize tests membership in this list, so a value must appear here to survive a read;
    /// anything else becomes Default.
    /// </summary>
    public static readonly IReadOnlyList<string> Choices =
        [Instant, RealtimeHandsfree, Realtime];

    /// <summary>
    /// Default is the May 2026 choice. An unknown value (a config written by a
    /// newer build) keeps the existing hands-free meaning instead of opening a
    /// recognition worker nobody asked for.
    /// </summary>
    public const string Default = RealtimeHandsfree;

    /// <summary>
    /// Matching is exact and case-sensitive, so "Realtime" or a value with trailing space counts as
    /// unknown. A null value is not in the list either and also becomes Default.
    /// </summary>
    public static string Normalize(string value) => Choices.Contains(value) ? value : Default;

    /// <summary>True when the incremental hypothesis may change the widget's text.</summary>
    public static bool ShowsLiveText(string value, bool handsFree)
    {
        // Normalize first so an unknown value behaves exactly like Default: live text only while
        // hands-free.
        var normalized = Normalize(value);
        // Example: "instant" gives false in both modes, "realtime_handsfree" gives true only when
        // handsFree, and "realtime" always gives true.
        return normalized == Realtime || (normalized == RealtimeHandsfree && handsFree);
    }

    /// <summary>
    /// The fallback arm covers RealtimeHandsfree and, through Normalize, every unknown value, so
    /// the title shown always matches what ShowsLiveText does.
    /// </summary>
    public static string TitleKey(string value) => Normalize(value) switch
    {
        Instant => "dictation.listeningDisplay.instant",
        Realtime => "dictation.listeningDisplay.realtime",
        _ => "dictation.listeningDisplay.realtimeHandsfree",
    };
}

/// <summary>
/// The "realtime" listening-display mode's live-words loop.
///
/// There is no true-streaming ASR in this build, so the positive part of
/// the feature — the words appearing as you speak — is approximated
/// honestly as repeated batch passes over the most recent stretch of audio
/// (<see cref="RecordingSession.PreviewTailSeconds"/>). Each pass
/// re-transcribes that whole stretch through the same
/// <see cref="IPreviewEngine"/> the startup test phrase uses;
/// <see cref="Recognition.TranscriptCleanup.Preview"/> filters
/// silence/noise hallucinations, so a quiet room shows nothing until
/// someone actually speaks. The result is a whole hypothesis for that
/// stretch, not an append-only stream.
///
/// The interval is deliberately not user-configurable (just whatever
/// <see cref="Interval"/> is): every tick is a full decode, so it has to be
/// slow enough that a typical sherpa-onnx pass (the only engine this build
/// ships) finishes comfortably within it, and a knob for an unmeasured
/// engine would be a worse guess than one fixed value. <see cref="Interval"/>
/// is the literal interval between *starts* of consecutive passes — see
/// <see cref="RunAsync"/>.
///
/// Failures: a recognition error or a file error loses only that one pass
/// and the loop tries again on its next tick; anything else ends the loop
/// with a warning. Either way nothing can reach back into the recording
/// writer or dictation state.
/// </summary>
public sealed class PreviewLoop
{
    /// <summary>
    /// The smallest your-voice-so-far before a pass is worth waiting for. A
    /// second of testing hints carried most of the mode's fragility,
    /// so nothing shorter is ever transcribed — the widget keeps its centered
    /// draft until there is a whole word to decode.
    /// </summary>
    public const double MinimumSeconds = 1.0;

    private readonly RecordingSession _session;
    private readonly IPreviewEngine _engine;
    private readonly string _temporaryDirectory;
    private readonly string _language;
    private readonly string _prompt;
    private readonly Action<string> _onText;
    /// <summary>
    /// One token source per instance, never replaced: after StopAsync the instance is spent, and a
    /// later Start would end at its first delay.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Starts completed so StopAsync before Start returns a finished task.
    /// </summary>
    private Task _task = Task.CompletedTask;

    public PreviewLoop(
        RecordingSession session,
        IPreviewEngine engine,
        string temporaryDirectory,
        string language,
        string prompt,
        Action<string> onText)
    {
        _session = session;
        _engine = engine;
        _temporaryDirectory = temporaryDirectory;
        _language = language;
        _prompt = prompt;
        _onText = onText;
    }

    /// <summary>The cadence of this loop's passes: the wait between consecutive ticks is this, minus the previous tick's own duration.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The loop runs on the thread pool, so _onText is invoked off the caller's thread and must
    /// marshal any UI work itself.
    /// </summary>
    public void Start() => _task = Task.Run(RunAsync);

    /// <summary>
    /// Stops the loop and waits for it: it polls its cancellation token
    /// before any remaining delay and cancels an in-flight pass, so the wait
    /// is bounded by one (typically one-second) engine call rather than the
    /// whole interval.
    /// </summary>
    public Task StopAsync()
    {
        // RunAsync catches cancellation and every other exception, so awaiting the returned task
        // does not throw for either.
        _stop.Cancel();
        return _task;
    }

    private async Task RunAsync()
    {
        var token = _stop.Token;
        // Measures the previous pass's whole duration — tail snapshot, wav write,
        // engine call — so the next one starts a full Interval after the previous
        // one began, not Interval after the bookkeeping after it finished.
        var lastStart = System.Diagnostics.Stopwatch.StartNew();
        // Counts only calls to PassAsync, including ones whose result was dropped; the 250 ms
        // waits for speech are not counted.
        var passes = 0;
        try
        {
            // Let a phrase begin before the first decode: an immediate pass finds
            // no words and would burn a full tick of patience for nothing.
            await Task.Delay(Interval, token).ConfigureAwait(false);
            while (!token.IsCancellationRequested)
            {
                // The stopwatch started before the initial delay, so the first check finds no time
                // left. Example: a 0.7 s pass leaves a 1.3 s wait; a 2.5 s pass leaves none, and
                // the next pass starts at once.
                var remaining = Interval - lastStart.Elapsed;
                if (remaining > TimeSpan.Zero)
                    await Task.Delay(remaining, token).ConfigureAwait(false);
                if (!_session.HasSpokenOnce || _session.DurationSeconds < MinimumSeconds)
                {
                    // Silence at the start of a recording has nothing to decode, and a
                    // sliver of speech is all noise to the model: wait for the phrase to
                    // exist, and re-check often enough that the first word still lands
                    // on the tick after it.
                    await Task.Delay(TimeSpan.FromMilliseconds(250), token).ConfigureAwait(false);
                    // lastStart is not restarted here, so once the speech gate opens the pass
                    // starts without waiting a further Interval.
                    continue;
                }

                // Restarted just before the pass so that the pass's whole duration counts against
                // the next wait.
                lastStart.Restart();
                await PassAsync(token).ConfigureAwait(false);
                passes++;
            }
        }
        catch (OperationCanceledException)
        {
            // StopAsync asked for it: the loop's whole job from here on is
            // going away, so there is nothing left worth surfacing to the
            // user, but the fact of the stop is still worth a Debug line.
        }
        catch (Exception ex)
        {
            // Never expected — PassAsync swallows the engine's and the file's
            // failures, and Task.Delay only throws on cancellation. Logged so
            // hands-free speech is never silently left without a preview.
            Log.Warn($"live words stopped: {ex.GetType().Name}: {ex.Message}");
        }

        // Reached after either catch as well as after a normal exit, so every stop logs its pass
        // count.
        Log.Debug($"live words: stopped after {passes} passes");
    }

    private async Task PassAsync(CancellationToken token)
    {
        short[] tail = _session.SnapshotTail();
        // Returns before the try, so no file is created and nothing is deleted.
        if (tail.Length == 0) return;
        // Example: 32000 samples at 16000 Hz give 2.0 s, the figure passed to the engine and
        // written to the log.
        var seconds = tail.Length / (double)_session.SampleRate;

        // Per-pass, per-instance, never shared with anything else in the
        // temp directory: the dictation's own recording is its own unique
        // file, this loop's passes are transient and discarded as soon as
        // they're done — nothing ever reads these after PreviewAsync
        // returns. Removing them is strictly cleanup; leaving one behind on
        // an unexpected exit (PreviewAsync throwing, RecordingSession
        // being disposed mid-pass) is one extra small file in %TEMP% that
        // doesn't hurt anything and is no worse than the path
        // DictationController's CleanupTemporaryResult has to wait on for its
        // own file.
        Directory.CreateDirectory(_temporaryDirectory);
        // "pv-" plus the first 8 hex digits of a fresh GUID, e.g. pv-3f9a0c1e.wav, so each pass
        // gets its own file name.
        var wav = Path.Combine(
            _temporaryDirectory,
            $"pv-{Guid.NewGuid():N}"[..11] + ".wav");
        // Started before the wav write, so the logged milliseconds include writing the file as
        // well as recognition.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Only recognition and file errors are absorbed per pass. An OperationCanceledException
        // from the engine goes on to RunAsync and ends the loop, after the finally deletes the
        // file.
        try
        {
            // The block closes the writer before PreviewAsync opens the path, so the engine reads
            // a finished file.
            using (var writer = new WavFileWriter(wav, _session.SampleRate))
            {
                writer.Append(tail, tail.Length);
                writer.Finish();
            }

            // Dictation's own biasing prompt rides along: the same word is right
            // or wrong for a coding agent, and the preview that flickers on screen
            // is the first thing the user compares the finished text against.
            var text = Recognition.TranscriptCleanup.Preview(
                await _engine.PreviewAsync(wav, _language, _prompt, seconds, token).ConfigureAwait(false));

            // The most diagnosable question about this feature: the model
            // always produces *something*, even on room noise, and
            // Preview() is the whole difference between "the room is quiet"
            // and "the gates are blocking a real preview ever arriving".
            Log.Debug($"live words: {text.Length} characters from {seconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} s in {clock.ElapsedMilliseconds} ms");

            // The callback never receives an empty string, and a result that arrives after
            // StopAsync is discarded.
            if (text.Length > 0 && !token.IsCancellationRequested) _onText(text);
        }
        catch (RecognitionFailedException ex)
        {
            Log.Debug($"live words: pass dropped: {ex.Message}");
        }
        catch (IOException ex)
        {
            // The wav write or the delete below racing RecordingSession's
            // own finish/dispose, or a transient file-sharing hiccup: lose
            // this one pass and let the next tick try again rather than
            // taking the loop down over a file that cleanly existed a
            // moment ago.
            Log.Debug($"live words: pass dropped: {ex.Message}");
        }
        finally
        {
            // File.Delete does not throw for a missing file, so a write that failed before
            // creating it falls through quietly.
            try { File.Delete(wav); }
            catch (IOException) { /* already gone, or still held: a harmless leftover */ }
        }
    }
}
