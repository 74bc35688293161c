/*
 * Runs a local Japanese speech-recognition worker that connects to a named pipe as a client and
 * performs an Initialize/Ready handshake. It then serves Start, Audio, Finish and Cancel commands
 * for one recording at a time. Run checks the pipe name, raises the process priority if it can,
 * and blocks on RunAsync. It returns 0 when reading ends with EndOfStreamException, 1 on other
 * failures, and 2 for a rejected name, handshake, model directory or language. The loop keeps the
 * active recording, its id, the last preview sent and the last completed id across commands.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using Ralnovia.Core.Recognition;

namespace Ralnovia.LocalRecognition;

public static class WorkerHost
{
    public static int Run(string name)
    {
        if (!LocalSpeechProtocol.IsValidPipeName(name)) return 2;
        try
        {
            // Raising the priority is optional; any failure, such as missing permission, is
            // swallowed so recognition still runs.
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.AboveNormal;
        }
        catch (Exception) { }
        try
        {
            // Blocks synchronously on the async worker; any exception that escapes it, including a
            // connect timeout, becomes exit code 1.
            return RunAsync(name).GetAwaiter().GetResult();
        }
        catch (Exception) { return 1; }
    }

    private static async Task<int> RunAsync(string name)
    {
        using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Waits at most 10000 ms for the server; a timeout throws, and Run turns it into 1.
        await pipe.ConnectAsync(10000).ConfigureAwait(false);
        var first = await LocalSpeechProtocol.ReadAsync(pipe).ConfigureAwait(false);
        if (first.Kind != LocalSpeechPacket.Initialize) return 2;
        var init = LocalSpeechProtocol.Json<LocalSpeechInitialize>(first);
        // The version must match exactly, and the model directory must be an absolute path holding
        // ready models; otherwise the host receives models_missing before the worker exits.
        if (init.Version != LocalSpeechProtocol.Version || !Path.IsPathFullyQualified(init.ModelDirectory) || !LocalJapaneseModels.IsReady(init.ModelDirectory))
        {
            await SendErrorAsync("models_missing", pipe).ConfigureAwait(false);
            return 2;
        }
        // Times the recognizer construction below; the elapsed value is reported in Ready next to
        // the recognizer's own load timings.
        var readyClock = Stopwatch.StartNew();
        using var recognizer = new JapaneseRecognizer(init.ModelDirectory, init.Hints);
        await LocalSpeechProtocol.WriteJsonAsync(pipe, LocalSpeechPacket.Ready, new LocalSpeechReady(LocalSpeechProtocol.Version, readyClock.Elapsed.TotalMilliseconds, recognizer.OnlineLoadMilliseconds, recognizer.CorrectionLoadMilliseconds)).ConfigureAwait(false);
        JapaneseRecording? recording = null;
        // lastCompleted keeps the id of the most recently finished or cancelled recording, so a
        // Cancel that arrives after Final is still acknowledged instead of failing.
        Guid id = Guid.Empty, lastCompleted = Guid.Empty;
        string preview = "";
        try
        {
            for (;;)
            {
                var frame = await LocalSpeechProtocol.ReadAsync(pipe).ConfigureAwait(false);
                switch (frame.Kind)
                {
                    case LocalSpeechPacket.Start:
                        if (recording != null) throw new InvalidDataException("Recording already active");
                        var start = LocalSpeechProtocol.Json<LocalSpeechStart>(frame);
                        // The language check accepts "ja", an empty string and "auto"; see
                        // JapaneseLanguage.
                        if (start.Recording == Guid.Empty || !JapaneseLanguage(start.Language))
                        {
                            await SendErrorAsync("japanese_only", pipe).ConfigureAwait(false);
                            return 2;
                        }
                        id = start.Recording;
                        preview = "";
                        // Hints are passed on only when Start carries them, so a null leaves the
                        // recognizer untouched at this step.
                        if (start.Hints != null) recognizer.UseHints(start.Hints);
                        recording = recognizer.Begin();
                        await LocalSpeechProtocol.WriteJsonAsync(pipe, LocalSpeechPacket.Started, new LocalSpeechText(id, "")).ConfigureAwait(false);
                        break;
                    case LocalSpeechPacket.Audio:
                        if (recording == null) throw new InvalidDataException("Recording not started");
                        var pcm = LocalSpeechProtocol.Pcm(frame);
                        // An empty PCM frame is ignored and never reaches the recording.
                        if (pcm.Length == 0) break;
                        recording.Accept(pcm, pcm.Length);
                        // A Preview packet goes out only when the partial text changes; two frames
                        // that give the same text produce one packet.
                        if (preview != recording.Preview)
                        {
                            preview = recording.Preview;
                            await LocalSpeechProtocol.WriteJsonAsync(pipe, LocalSpeechPacket.Preview, new LocalSpeechText(id, preview)).ConfigureAwait(false);
                        }
                        break;
                    case LocalSpeechPacket.Finish:
                        // Finish must name the active recording; no recording or a different id is
                        // a protocol error that ends the worker with code 1.
                        if (recording == null || LocalSpeechProtocol.Json<LocalSpeechText>(frame).Recording != id) throw new InvalidDataException("Recording does not match");
                        var result = await recording.FinishAsync(default).ConfigureAwait(false);
                        await LocalSpeechProtocol.WriteJsonAsync(pipe, LocalSpeechPacket.Final, new LocalSpeechFinal(id, result.Text, result.AudioSeconds, result.OnlineMilliseconds, result.CorrectionMilliseconds, result.CorrectionsAccepted, result.CorrectionsRejected, result.LongUtterancesSkipped, result.CorrectionFailures, result.FinalizeMilliseconds)).ConfigureAwait(false);
                        recording.Dispose();
                        recording = null;
                        // The finished id moves to lastCompleted so a late Cancel for it still
                        // matches.
                        lastCompleted = id;
                        id = Guid.Empty;
                        break;
                    case LocalSpeechPacket.Cancel:
                        var cancelled = LocalSpeechProtocol.Json<LocalSpeechText>(frame).Recording;
                        // For example, after recording A finishes, Cancel(A) matches lastCompleted
                        // and gets Canceled, while Cancel for an unknown id throws.
                        if (cancelled == Guid.Empty || (cancelled != id && cancelled != lastCompleted)) throw new InvalidDataException("Cancellation does not match");
                        recording?.Dispose();
                        recording = null;
                        lastCompleted = cancelled;
                        id = Guid.Empty;
                        preview = "";
                        await LocalSpeechProtocol.WriteJsonAsync(pipe, LocalSpeechPacket.Canceled, new LocalSpeechText(cancelled, "")).ConfigureAwait(false);
                        break;
                    default:
                        throw new InvalidDataException("Unexpected local speech command");
                }
            }
        }
        catch (EndOfStreamException) { return 0; }
        catch (Exception error)
        {
            // Reporting the error is best-effort; an IOException from a broken pipe is ignored,
            // and the worker still returns 1.
            try
            {
                await SendErrorAsync("worker_failed_" + error.GetType().Name, pipe).ConfigureAwait(false);
            }
            catch (IOException) { }
            return 1;
        }
        finally { recording?.Dispose(); }
    }

    /// <summary>
    /// The comparison is exact and case-sensitive, so "JA" or "ja-JP" is rejected.
    /// </summary>
    public static bool JapaneseLanguage(string language) => language is "ja" or "" or "auto";

    private static Task SendErrorAsync(string code, NamedPipeClientStream pipe) => LocalSpeechProtocol.WriteJsonAsync(pipe, LocalSpeechPacket.Error, new LocalSpeechError(code));
}
