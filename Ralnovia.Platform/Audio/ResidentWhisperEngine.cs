/*
 * Keeps whisper.cpp's whisper-server running locally for the current model and VAD model, and
 * posts each recording to it, with whisper-cli answering whenever the server cannot.
 * EnsureServerAsync holds the one-slot _lease across its whole check, stop, start and health-wait
 * sequence, so only one start runs at a time, while _gate briefly guards the _server field and the
 * disposed flag that StopServer and Dispose also touch. TranscribeAsync gets a server from
 * EnsureServerAsync, sends the recording through InferAsync, and on a server failure stops exactly
 * that process before falling back. Dispose cancels _lifetime, which ends pending lease waits and
 * health polls, then stops the server.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using Ralnovia.Core;
using Ralnovia.Core.Logging;
using Ralnovia.Core.Recognition;
using Ralnovia.Core.Seams;

namespace Ralnovia.Platform.Audio;

/// <summary>
/// The whisper engine with its model kept loaded: whisper.cpp's whisper-server runs on
/// 127.0.0.1 while whisper is the engine in use (PrewarmAsync/ReleaseAsync), and each
/// recording is posted to its /inference. Whenever the server cannot serve — its program is
/// missing, it does not start or answer /health, or a request fails — whisper-cli
/// (<see cref="WhisperCliEngine"/>) transcribes the recording instead. Recording sessions are
/// Core's <see cref="IncrementalWhisperSession"/> over this engine; the draft pass for live
/// words (<see cref="IPreviewEngine"/>) is whisper-cli's, with the small preview model.
/// </summary>
public sealed class ResidentWhisperEngine : IRecognitionEngine, IPreviewEngine, IRecognitionSessionFactory, IDisposable
{
    /// <summary>
    /// Total time WaitForHealthAsync keeps polling /health, model loading included, before the
    /// start counts as failed.
    /// </summary>
    private static readonly TimeSpan StartupLimit = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Identity is the model path and VAD path joined by "|", compared to tell whether the running
    /// server still matches the settings.
    /// </summary>
    private sealed record Server(Process Process, Uri Origin, string Identity);

    private readonly string _serverExe;
    private readonly Func<string> _modelPath;
    private readonly Func<string?> _vadPath;
    private readonly WhisperCliEngine _fallback;
    private readonly Action<Process> _attach;
    private readonly IShortPathProvider _paths = new ShortPathProvider();
    private readonly string _temporaryDirectory = AppPaths.Resolve().DictationTemp;
    /// <summary>
    /// No client-wide timeout: each call bounds itself with its own token, the scaled deadline in
    /// InferAsync or the two-second attempt in WaitForHealthAsync.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// A semaphore rather than a lock because it is held across awaits; ReleaseAsync takes it too,
    /// so a stop cannot land in the middle of a start.
    /// </summary>
    private readonly SemaphoreSlim _lease = new(1, 1);
    /// <summary>
    /// Linked into every EnsureServerAsync wait, so Dispose ends them instead of leaving them to
    /// run out.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Held only around field reads, writes, process start and kill, never across an await.
    /// </summary>
    private readonly object _gate = new();
    private Server? _server;
    private bool _disposed;

    public ResidentWhisperEngine(string serverExe, Func<string> modelPath, Func<string?> vadPath,
        WhisperCliEngine fallback, Action<Process> attach)
    {
        _serverExe = serverExe;
        _modelPath = modelPath;
        _vadPath = vadPath;
        _fallback = fallback;
        _attach = attach;
    }

    // The server is started for one model and VAD model; a recording begun with another
    // configuration is recognised whole.
    private string Identity() => _modelPath() + "|" + _vadPath();

    public IRecognitionEngine CreateSession()
    {
        // The identity is captured now; the lambda re-reads the settings on every call and
        // compares them with it.
        var identity = Identity();
        return new IncrementalWhisperSession(this, _temporaryDirectory, () => Identity() == identity);
    }

    /// <summary>
    /// The server itself is discarded; a null result only means later recordings go to whisper-cli.
    /// </summary>
    public async Task PrewarmAsync() => await EnsureServerAsync(_lifetime.Token).ConfigureAwait(false);

    public async Task ReleaseAsync()
    {
        // Once disposed, _lifetime is cancelled and this wait throws OperationCanceledException.
        await _lease.WaitAsync(_lifetime.Token).ConfigureAwait(false);
        try { StopServer(); }
        finally { _lease.Release(); }
    }

    public async Task<string> TranscribeAsync(RecognitionRequest request, CancellationToken cancellation)
    {
        // Read before the server is fetched; decides only whether InferAsync sends the VAD padding
        // field.
        var vad = _vadPath() is not null;
        if (await EnsureServerAsync(cancellation).ConfigureAwait(false) is { } server)
        {
            try
            {
                return TranscriptCleanup.Process(
                    await InferAsync(server.Origin, request, vad, cancellation).ConfigureAwait(false),
                    request.DurationSeconds);
            }
            catch (Exception e) when (!cancellation.IsCancellationRequested && e is HttpRequestException
                                          or JsonException or RecognitionFailedException or OperationCanceledException or IOException)
            {
                // The filter lets the caller's own cancellation propagate, but an
                // OperationCanceledException while the caller's token is live, such as
                // InferAsync's deadline expiring, counts as a server failure.
                Log.Warn("whisper-server could not serve (" + e.GetType().Name + "); whisper-cli answers");
                // Passing the process stops only the server this call used, leaving any newer one
                // another caller started.
                StopServer(server.Process);
            }
        }
        // Also reached when EnsureServerAsync returned null.
        return await _fallback.TranscribeAsync(request, cancellation).ConfigureAwait(false);
    }

    public bool IsAvailable => _fallback.IsAvailable;

    /// <summary>
    /// A null vocabulary prompt reaches whisper-cli as an empty string.
    /// </summary>
    public async Task<string?> PreviewAsync(string wavPath, string language, string? vocabularyPrompt,
        double durationSeconds, CancellationToken cancellation) =>
        await _fallback.PreviewAsync(wavPath, language, vocabularyPrompt ?? "", durationSeconds, cancellation)
            .ConfigureAwait(false);

    private async Task<string> InferAsync(Uri origin, RecognitionRequest request, bool vad, CancellationToken cancellation)
    {
        var invariant = CultureInfo.InvariantCulture;
        using var form = new MultipartFormDataContent();
        // Names in quotes, as the server's multipart parser reads them.
        void Add(HttpContent content, string name, string? fileName = null)
        {
            content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
            { Name = "\"" + name + "\"", FileName = fileName is null ? null : "\"" + fileName + "\"" };
            form.Add(content);
        }
        var audio = new ByteArrayContent(await File.ReadAllBytesAsync(request.WavPath, cancellation).ConfigureAwait(false));
        audio.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        Add(audio, "file", "recording.wav");
        Add(new StringContent("json"), "response_format");
        Add(new StringContent(request.Language), "language");
        // The prompt field is sent only when there is vocabulary to prime.
        if (request.VocabularyPrompt.Length > 0) Add(new StringContent(request.VocabularyPrompt), "prompt");
        // audio_ctx and the VAD padding are sent only when WhisperInvocation returns a value for
        // this duration, and the padding only when a VAD model is set.
        if (WhisperInvocation.AudioContext(request.DurationSeconds) is { } context)
            Add(new StringContent(context.ToString(invariant)), "audio_ctx");
        if (vad && WhisperInvocation.SpeechPadMs(request.DurationSeconds) is { } pad)
            Add(new StringContent(pad.ToString(invariant)), "vad_speech_pad_ms");

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The deadline scales with the recording's length and is linked to the caller's token.
        deadline.CancelAfter(WhisperInvocation.Deadline(request.DurationSeconds));
        using var response = await _http.PostAsync(new Uri(origin, "inference"), form, deadline.Token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var answer = await JsonDocument.ParseAsync(
            await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false),
            cancellationToken: deadline.Token).ConfigureAwait(false);
        // A missing or non-string text property throws, which TranscribeAsync treats as a server
        // failure.
        return answer.RootElement.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String
            ? text.GetString()!
            : throw new RecognitionFailedException("whisper-server answered without text");
    }

    /// <summary>The running server for the current model, started if need be; null when it
    /// cannot be had, and whisper-cli is to answer.</summary>
    private async Task<Server?> EnsureServerAsync(CancellationToken cancellation)
    {
        var model = _modelPath();
        var vad = _vadPath();
        var identity = model + "|" + vad;
        // Checked before the lease is taken; a missing model returns null without logging.
        if (!File.Exists(_serverExe))
        {
            Log.Info("whisper-server is not here; whisper-cli answers");
            return null;
        }
        if (!File.Exists(model)) return null;

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, _lifetime.Token);
        await _lease.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                // Reused only while alive and started with the same identity; an exited process or
                // changed settings falls through to StopServer, which clears the old entry.
                if (_server is { } running && !running.Process.HasExited && running.Identity == identity)
                    return running;
            }
            StopServer();

            var port = FreePort();
            var info = new ProcessStartInfo(_serverExe)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(_serverExe) ?? "",
            };
            // Paths go through _paths.Shorten before reaching the argument list; the server binds
            // only to loopback.
            foreach (var argument in new[] { "--host", "127.0.0.1", "--port", port.ToString(CultureInfo.InvariantCulture), "-m", _paths.Shorten(model)! })
                info.ArgumentList.Add(argument);
            if (vad is not null)
            {
                info.ArgumentList.Add("--vad");
                info.ArgumentList.Add("--vad-model");
                info.ArgumentList.Add(_paths.Shorten(vad)!);
            }
            var process = new Process { StartInfo = info };
            // The server's own log is not read; both streams are drained so it never blocks on them.
            process.OutputDataReceived += static (_, _) => { };
            process.ErrorDataReceived += static (_, _) => { };
            var server = new Server(process, new Uri("http://127.0.0.1:" + port + "/"), identity);
            lock (_gate)
            {
                // Checking the flag and starting under one lock means Dispose cannot run in
                // between, so no process starts after disposal where nothing would stop it.
                ObjectDisposedException.ThrowIf(_disposed, this);
                try { process.Start(); }
                catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
                {
                    process.Dispose();
                    Log.Warn("whisper-server could not start (" + e.Message + "); whisper-cli answers");
                    return null;
                }
                _server = server;
                // The process is handed to _attach only after it has started.
                _attach(process);
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            var clock = Stopwatch.StartNew();
            if (await WaitForHealthAsync(server, linked.Token).ConfigureAwait(false))
            {
                Log.Info("whisper-server: " + Path.GetFileName(model) + (vad is null ? "" : " with VAD")
                         + " ready in " + clock.ElapsedMilliseconds + " ms");
                return server;
            }
            // Stops only this process, in case _server has since changed.
            StopServer(process);
            Log.Warn("whisper-server did not become ready; whisper-cli answers");
            return null;
        }
        catch (OperationCanceledException)
        {
            // Cancellation, of the caller or of the lifetime, stops whatever server is current,
            // including one still loading, then rethrows.
            StopServer();
            throw;
        }
        finally { _lease.Release(); }
    }

    private async Task<bool> WaitForHealthAsync(Server server, CancellationToken cancellation)
    {
        var clock = Stopwatch.StartNew();
        // Each pass waits up to two seconds for an answer, then 100 ms, so a server that never
        // answers gets about 29 attempts within the 60-second limit.
        while (clock.Elapsed < StartupLimit)
        {
            // A server that exits, say on a bad model file, fails at once instead of waiting out
            // the limit.
            if (server.Process.HasExited) return false;
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            attempt.CancelAfter(TimeSpan.FromSeconds(2));
            try
            {
                // 503 while the model loads, 200 once it serves.
                using var response = await _http.GetAsync(new Uri(server.Origin, "health"), attempt.Token).ConfigureAwait(false);
                if (response.IsSuccessStatusCode) return true;
            }
            catch (HttpRequestException) { }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { }
            await Task.Delay(100, cancellation).ConfigureAwait(false);
        }
        return false;
    }

    private static int FreePort()
    {
        // Port 0 asks the system for an unused loopback port; the listener is stopped so the
        // server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    private void StopServer(Process? expected = null)
    {
        lock (_gate)
        {
            // Without an expected process, whatever is current is stopped; with one, nothing
            // happens unless it is still the current server.
            if (_server is not { } server || expected is not null && !ReferenceEquals(server.Process, expected))
                return;
            _server = null;
            try
            {
                // Kills the whole process tree and waits up to three seconds; an
                // InvalidOperationException, as for a process already gone, is ignored.
                if (!server.Process.HasExited) { server.Process.Kill(true); server.Process.WaitForExit(3000); }
            }
            catch (InvalidOperationException) { }
            server.Process.Dispose();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // A second Dispose returns here without cancelling again.
            if (_disposed) return;
            _disposed = true;
        }
        // Cancelling first makes any EnsureServerAsync waiting on the lease or polling health
        // throw, and its catch stops the server as well.
        _lifetime.Cancel();
        StopServer();
    }
}
