/*
 * Transcribes a WAV file by running the external whisper-cli process, for both the final
 * transcript and a faster draft preview. TranscribeAsync and PreviewAsync both go through
 * RunAsync, which builds arguments with WhisperInvocation, starts the process with redirected
 * output, enforces a deadline and reads the transcript from the text file named by a unique
 * prefix. Final runs pass through TranscriptCleanup and record stage timings in LastTimings;
 * preview runs do neither. Model paths come from delegates read on every run, so a changed choice
 * applies to the next call.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Ralnovia.Core.Logging;
using Ralnovia.Core.Seams;

namespace Ralnovia.Core.Recognition;

[UnverifiedOnWindows("R1")]
public sealed class WhisperCliEngine : IRecognitionEngine, IPreviewEngine
{
    /// <summary>
    /// Set only by final runs that exit before the deadline, even when the exit code is nonzero. A
    /// preview leaves the previous value in place.
    /// </summary>
    public WhisperTimings? LastTimings { get; private set; }
    private readonly string _cliPath;
    private readonly Func<string> _modelPath;
    /// <summary>
    /// Returning null turns VAD off; TranscribeAsync then makes a single attempt.
    /// </summary>
    private readonly Func<string?> _vadModelPath;
    private readonly string _temporaryDirectory;
    private readonly IShortPathProvider _paths;
    public WhisperCliEngine(
        string cliPath, Func<string> modelPath, Func<string?> vadModelPath,
        string temporaryDirectory, IShortPathProvider paths,
        Func<string?>? previewModelPath = null)
    {
        _cliPath = cliPath; _modelPath = modelPath; _vadModelPath = vadModelPath;
        _temporaryDirectory = temporaryDirectory; _paths = paths;
        // Without a preview provider, IsAvailable is false and PreviewAsync throws.
        _previewModelPath = previewModelPath ?? (() => null);
    }

    // <summary>One retry without --vad if it fails with it, on a warning log line;
    // with no VAD model the path is identical to before (whole audio)</summary>
    public async Task<string> TranscribeAsync(RecognitionRequest request, CancellationToken cancellation)
    {
        var vad = _vadModelPath();
        if (vad is not null)
        {
            // Only RecognitionFailedException triggers the retry, and only if the caller has not
            // cancelled. A deadline overrun counts as such a failure, so a 60 s recording can wait
            // 540 s per attempt, up to 1080 s in all.
            try
            {
                return TranscriptCleanup.Process(
                    await RunAsync(request, _modelPath(), vad, cancellation).ConfigureAwait(false),
                    request.DurationSeconds);
            }
            catch (RecognitionFailedException) when (!cancellation.IsCancellationRequested)
            {
                Log.Warn("whisper-cli failed with --vad; retrying without it to find out whether --vad was the problem");
                // The retry has no handler of its own; if it also fails, that exception reaches
                // the caller.
                return TranscriptCleanup.Process(
                    await RunAsync(request, _modelPath(), null, cancellation).ConfigureAwait(false),
                    request.DurationSeconds);
            }
        }
        return TranscriptCleanup.Process(
            await RunAsync(request, _modelPath(), null, cancellation).ConfigureAwait(false),
            request.DurationSeconds);
    }

    private readonly Func<string?> _previewModelPath;
    public bool IsAvailable { get { var path = _previewModelPath(); return path is not null && File.Exists(path); } }

    /// <summary>Draft pass — same dispatcher, but with no VAD and no second attempt, a
    /// tighter deadline, and a debug log line instead of an info one.</summary>
    public Task<string> PreviewAsync(
        string wavPath, string language, string vocabularyPrompt, double durationSeconds, CancellationToken cancellation)
    {
        // Only a null path is rejected here; a configured but missing file shows up as a CLI
        // failure.
        var model = _previewModelPath() ?? throw new RecognitionFailedException("no preview model", "dictation.flash.whisperError");
        return RunAsync(new RecognitionRequest(wavPath, language, vocabularyPrompt, durationSeconds), model, null, cancellation, PreviewDeadline);
    }

    public static readonly TimeSpan PreviewDeadline = TimeSpan.FromSeconds(30);

    private async Task<string> RunAsync(
        RecognitionRequest request, string model, string? vad, CancellationToken cancellation, TimeSpan? previewDeadline = null)
    {
        Directory.CreateDirectory(_temporaryDirectory);
        // whisper-cli receives this prefix through `-of` and appends `.txt`, which must match
        // txtPath below. Eight GUID hex digits keep concurrent runs apart.
        var prefix = Path.Combine(_temporaryDirectory, "tr-" + Guid.NewGuid().ToString("N")[..8]);
        var txtPath = prefix + ".txt";
        try
        {
            var arguments = WhisperInvocation.Arguments(
                _paths.Shorten(model), _paths.Shorten(request.WavPath), request.Language, _paths.Shorten(prefix),
                request.VocabularyPrompt, vad is null ? null : _paths.Shorten(vad), request.DurationSeconds);

            var info = new ProcessStartInfo(_cliPath)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = Path.GetDirectoryName(_cliPath) ?? "",
            };
            // The `-np` argument is kept only on preview runs. Final runs drop it, so the timing
            // lines parsed later appear on stderr.
            foreach (var argument in arguments)
                if (previewDeadline is not null || argument != "-np") info.ArgumentList.Add(argument);

            var audioContext = WhisperInvocation.AudioContext(request.DurationSeconds);
            // For example, a 10 s recording gets 180 + 10 × 6 = 240 s, an unknown length 600 s,
            // and every preview 30 s.
            var limit = previewDeadline ?? WhisperInvocation.Deadline(request.DurationSeconds);
            var summary = (previewDeadline is null ? "whisper: " : "live words: ") + Path.GetFileName(model)
                          + (vad is null ? "" : " with VAD")
                          + ", encoder window " + (audioContext?.ToString(CultureInfo.InvariantCulture) ?? "full")
                          + ", deadline " + ((int)limit.TotalSeconds) + " s";
            if (previewDeadline is null) Log.Info(summary); else Log.Debug(summary);

            using var process = new Process { StartInfo = info };
            try { process.Start(); }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
            { throw new RecognitionFailedException("whisper-cli could not start: " + exception.Message, "dictation.flash.whisperError"); }
            // Both streams are drained before the wait begins, so a full pipe cannot stall the
            // process.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            // Fires on either caller cancellation or the deadline; the catch below tells the two
            // apart.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            deadline.CancelAfter(limit);
            try { await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                try
                {
                    // Kills the whole tree and waits up to 3 s. InvalidOperationException means
                    // the process had already exited.
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(3000);
                }
                catch (InvalidOperationException) { }
                // A caller cancellation rethrows the original exception; only a deadline overrun
                // becomes RecognitionFailedException.
                if (cancellation.IsCancellationRequested) throw;
                throw new RecognitionFailedException(
                    "whisper-cli exceeded its deadline of " + ((int)limit.TotalSeconds) + " s"
                    + (previewDeadline is null ? "; a smaller model in Settings > Dictation would be faster" : " (live words)"),
                    "dictation.flash.whisperError");
            }

            var outText = await stdout.ConfigureAwait(false);
            var diagnostics = await stderr.ConfigureAwait(false);
            if (previewDeadline is null)
            {
                // Parsed before the exit code is checked, so a failing run still updates
                // LastTimings. Any timing line it cannot find reads as NaN.
                LastTimings = WhisperTimings.Parse(diagnostics);
                Log.Info(FormattableString.Invariant(
                    $"whisper cli: load_ms={LastTimings.LoadMilliseconds:F1} encode_ms={LastTimings.EncodeMilliseconds:F1} decode_ms={LastTimings.DecodeMilliseconds:F1} total_ms={LastTimings.TotalMilliseconds:F1}"));
            }

            if (process.ExitCode != 0)
                throw new RecognitionFailedException(
                    "whisper-cli exited " + process.ExitCode + " (" + diagnostics.Length + " chars of stderr)",
                    "dictation.flash.whisperError");

            // The text file takes precedence over stdout when both exist.
            if (File.Exists(txtPath))
                return await File.ReadAllTextAsync(txtPath, new UTF8Encoding(false), cancellation).ConfigureAwait(false);
            // Fall back to stdout only when the requested text file is absent.
            if (outText.Length > 0) return outText;
            throw new RecognitionFailedException("whisper-cli wrote no output", "dictation.flash.whisperError");
        }
        finally
        {
            // Runs on every exit path, including failures and cancellation. File.Delete does not
            // throw for a missing file.
            try { File.Delete(txtPath); } catch (IOException) { }
        }
    }
}
