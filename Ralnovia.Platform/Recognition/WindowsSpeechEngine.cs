/*
 * Runs Windows continuous dictation with a begin-then-transcribe lifecycle. BeginAsync builds a
 * recognizer for the language, compiles a dictation constraint and starts the session, all within
 * 15 seconds. After that, final results accumulate in a shared buffer, and both hypotheses and
 * results are pushed to the preview callback. TranscribeAsync marks the stop as requested, stops
 * the session, and either returns the accumulated text or throws the failure that the completion
 * handler recorded. Release is the single teardown path; the lock guards the buffer, the failure,
 * the stopping flag and the current recognizer.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ralnovia.Core.Logging;
using Ralnovia.Core.Recognition;
using Ralnovia.Core.Seams;
using Windows.Globalization;
using Windows.Media.SpeechRecognition;

namespace Ralnovia.Platform.Recognition;

public sealed class WindowsSpeechEngine : ILiveRecognitionEngine
{
    private readonly object _gate = new();
    private readonly StringBuilder _text = new();
    private SpeechRecognizer? _recognizer;
    private string? _failure;
    private Action<string>? _preview;
    private CancellationTokenRegistration _cancel;
    private bool _stopping;
    public event Action? Ended;

    public async Task BeginAsync(string language, Action<string> preview, CancellationToken cancellation)
    {
        var clock = Stopwatch.StartNew();
        SpeechRecognizer? recognizer = null;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The limit covers compiling and starting. A timeout while the caller's token is still
        // live falls to the general catch and becomes a RecognitionFailedException.
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            // ja and en become regional tags; any other value passes through as is, so fr stays
            // fr.
            recognizer = new SpeechRecognizer(new Language(language switch
            {
                "ja" => "ja-JP",
                "en" => "en-US",
                _ => language,
            }));
            // The recognizer is published right after construction, so Release, called from either
            // catch, finds it current and disposes it.
            lock (_gate)
            {
                _recognizer = recognizer;
                _text.Clear();
                _failure = null;
                _preview = preview;
                _stopping = false;
            }
            recognizer.Constraints.Add(new SpeechRecognitionTopicConstraint(SpeechRecognitionScenario.Dictation, "dictation"));
            SpeechRecognitionCompilationResult compilation = await recognizer.CompileConstraintsAsync().AsTask(deadline.Token).ConfigureAwait(false);
            if (compilation.Status != SpeechRecognitionResultStatus.Success)
            {
                throw Failure($"Windows speech constraints: {compilation.Status}");
            }
            // Hypotheses are Windows' own partial transcript for the live preview; the
            // results build the final text.
            recognizer.HypothesisGenerated += OnHypothesis;
            recognizer.ContinuousRecognitionSession.ResultGenerated += OnResult;
            recognizer.ContinuousRecognitionSession.Completed += OnCompleted;
            await recognizer.ContinuousRecognitionSession.StartAsync().AsTask(deadline.Token).ConfigureAwait(false);
            // If the token is already cancelled, Register runs Release at once. The check that
            // follows then throws, and the catch's second Release does nothing.
            _cancel = cancellation.Register(() => Release(recognizer));
            cancellation.ThrowIfCancellationRequested();
            Log.Info($"recognition: windows_online initialized in {clock.ElapsedMilliseconds} ms");
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            if (recognizer is not null)
            {
                Release(recognizer);
            }
            throw;
        }
        catch (Exception error)
        {
            if (recognizer is not null)
            {
                Release(recognizer);
            }
            // Messages already built by Failure pass through unchanged. Anything else is rewrapped
            // with its type name and HRESULT as eight hex digits.
            if (error is RecognitionFailedException)
            {
                throw;
            }
            throw Failure(
                $"Windows speech could not start ({error.GetType().Name}, 0x{error.HResult:X8}). "
                    + "Check the speech language, microphone access and Online speech recognition in Windows Settings."
            );
        }
    }

    public async Task<string> TranscribeAsync(RecognitionRequest request, CancellationToken cancellation)
    {
        SpeechRecognizer recognizer;
        lock (_gate)
        {
            recognizer = _recognizer ?? throw Failure("Windows speech is not listening");
        }
        try
        {
            // Set before StopAsync, so the Completed event this stop triggers counts as requested
            // and Ended is not raised.
            lock (_gate)
            {
                _stopping = true;
            }
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            deadline.CancelAfter(TimeSpan.FromSeconds(15));
            // An idle recognizer's session has already ended on its own, so there is nothing to
            // stop, and the text gathered so far is still returned.
            if (recognizer.State != SpeechRecognizerState.Idle)
            {
                await recognizer.ContinuousRecognitionSession.StopAsync().AsTask(deadline.Token).ConfigureAwait(false);
            }
            lock (_gate)
            {
                if (_failure is not null)
                {
                    throw Failure($"Windows speech failed: {_failure}");
                }
                return _text.ToString();
            }
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // Only the 15-second deadline lands here. Cancellation by the caller is rethrown
            // unchanged by the next catch.
            throw Failure("Windows speech did not finish within 15 seconds");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (RecognitionFailedException)
        {
            throw;
        }
        catch (Exception error)
        {
            throw Failure($"Windows speech did not finish ({error.GetType().Name}, 0x{error.HResult:X8})");
        }
        finally
        {
            // Every outcome ends the session, so another BeginAsync is needed before the next
            // transcription.
            _cancel.Dispose();
            Release(recognizer);
        }
    }

    private void OnResult(SpeechContinuousRecognitionSession sender, SpeechContinuousRecognitionResultGeneratedEventArgs args)
    {
        // Only successful, non-empty results are kept, and the preview then shows the whole text
        // so far.
        if (args.Result.Status == SpeechRecognitionResultStatus.Success && !string.IsNullOrEmpty(args.Result.Text))
        {
            string text;
            lock (_gate)
            {
                Append(_text, args.Result.Text);
                text = _text.ToString();
            }
            _preview?.Invoke(text);
        }
    }

    private void OnHypothesis(SpeechRecognizer sender, SpeechRecognitionHypothesisGeneratedEventArgs args)
    {
        string text;
        lock (_gate)
        {
            // The hypothesis is appended to a copy, so the shared text holds only final results
            // and each hypothesis replaces the previous one in the preview.
            var view = new StringBuilder(_text.ToString());
            Append(view, args.Hypothesis.Text);
            text = view.ToString();
        }
        _preview?.Invoke(text);
    }

    private void OnCompleted(SpeechContinuousRecognitionSession sender, SpeechContinuousRecognitionCompletedEventArgs args)
    {
        // Timeout and pause-limit endings are not failures. Any other non-success status is stored
        // and later thrown by TranscribeAsync.
        if (
            args.Status != SpeechRecognitionResultStatus.Success
            && args.Status
                is not SpeechRecognitionResultStatus.TimeoutExceeded
                    and not SpeechRecognitionResultStatus.PauseLimitExceeded
        )
        {
            lock (_gate)
            {
                _failure = args.Status.ToString();
            }
        }
        bool external;
        lock (_gate)
        {
            external = _stopping;
        }
        if (!external)
        {
            Ended?.Invoke();
        }
    }

    private static void Append(StringBuilder text, string part)
    {
        if (part.Length == 0)
        {
            return;
        }
        // Windows can split a Japanese or English phrase into adjacent results. Preserve one
        // blank only across ASCII word boundaries; CJK text must stay unspaced.
        if (text.Length > 0 && char.IsAsciiLetterOrDigit(text[^1]) && char.IsAsciiLetterOrDigit(part[0]))
        {
            // For example, "hello" then "world" gives "hello world", while "hello" then ", world"
            // or two Japanese parts join with no blank.
            text.Append(' ');
        }
        text.Append(part);
    }

    private static RecognitionFailedException Failure(string message)
    {
        return new RecognitionFailedException(message, "windows.flash.windowsSpeechError");
    }

    private void Release(SpeechRecognizer recognizer)
    {
        lock (_gate)
        {
            // A recognizer that is no longer current has already been released, so a repeat call,
            // such as the cancellation callback after TranscribeAsync, does nothing.
            if (!ReferenceEquals(_recognizer, recognizer))
            {
                return;
            }
            _recognizer = null;
        }
        recognizer.HypothesisGenerated -= OnHypothesis;
        recognizer.ContinuousRecognitionSession.ResultGenerated -= OnResult;
        recognizer.ContinuousRecognitionSession.Completed -= OnCompleted;
        try
        {
            // Dispose errors are logged rather than thrown, so teardown in a finally block or a
            // cancellation callback does not raise.
            recognizer.Dispose();
        }
        catch (Exception error)
        {
            Log.Warn($"Windows speech dispose: {error.GetType().Name}");
        }
    }
}
