/*
 * Runs speech recognition in a separate worker process: it launches this executable with a worker
 * flag and a fresh named pipe, performs a versioned handshake, and keeps the process for reuse
 * while the model identity stays the same. A single-permit semaphore is the lease on that worker,
 * taken in AcquireAsync and given back only when the resulting Connection is disposed. The
 * Connection decides whether the worker survives. Each Recording queues captured audio in a
 * bounded channel, streams it over the pipe and reads previews and the final result at the same
 * time. A failed live recording can be retried by replaying its saved WAV through a fresh,
 * non-recovering Recording.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Channels;
using Ralnovia.Core.Logging;
using Ralnovia.Core.Recognition;
using Ralnovia.Core.Seams;

namespace Ralnovia.Platform.Audio;

/// <summary>
/// Acts both as a one-shot engine for WAV files and as the factory for live sessions; all of them
/// share a single worker process.
/// </summary>
public sealed class LocalSpeechEngine : IRecognitionEngine, IRecognitionSessionFactory, IDisposable
{
    private readonly string _executable;
    private readonly Func<string> _models;
    private readonly Action<Process> _attach;
    /// <summary>
    /// Holds one permit, so only one of prewarm, release or a recording can talk to the worker at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _lease = new(1, 1);
    /// <summary>
    /// Cancelled only by Dispose; it is linked into every lease wait, handshake and pipe deadline,
    /// so disposal unblocks all of them.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Guards _worker, _pipe, _identity and _disposed against concurrent start, stop and dispose.
    /// </summary>
    private readonly object _gate = new();
    private Process? _worker;
    private NamedPipeServerStream? _pipe;
    /// <summary>
    /// Model identity the running worker was initialised with; it is null whenever no worker has
    /// finished its handshake.
    /// </summary>
    private string? _identity;
    /// <summary>
    /// Latest hints from any recording, sent in the Initialize message of the next worker launch;
    /// Recording.UseHints writes it from other threads.
    /// </summary>
    private volatile string[]? _hints;
    private bool _disposed;

    public double LastLoadMilliseconds { get; private set; }
    public LocalSpeechReady? LastLoad { get; private set; }
    public LocalSpeechFinal? LastResult { get; private set; }
    public Func<string[]?>? InitialHints { get; set; }

    /// <summary>
    /// Checks only that the process is alive and its handshake succeeded; a disconnected pipe is
    /// detected later by EnsureReadyAsync.
    /// </summary>
    public bool IsWarm
    {
        get
        {
            lock (_gate)
            {
                var worker = _worker;
                return worker is not null && !worker.HasExited && _identity is not null;
            }
        }
    }

    public LocalSpeechEngine(string executable, Func<string> models,
        Action<Process> attach)
    {
        _executable = executable;
        _models = models;
        _attach = attach;
    }

    /// <summary>
    /// Live sessions are created with recovery on, so a worker failure can fall back to replaying
    /// the saved WAV.
    /// </summary>
    public IRecognitionEngine CreateSession() =>
        new Recording(this, _models(), true);

    /// <summary>
    /// Replays a file through a Recording with recovery off, so a failure here is not retried.
    /// </summary>
    public Task<string> TranscribeAsync(RecognitionRequest request,
        CancellationToken cancellation) => ReplayAsync(request, _models(), cancellation);

    /// <summary>
    /// Does nothing when models are missing; KeepAlive makes disposing the connection return the
    /// lease without stopping the worker.
    /// </summary>
    public async Task PrewarmAsync(CancellationToken cancellation = default)
    {
        var models = _models();
        if (!LocalJapaneseModels.IsReady(models)) return;
        using var connection = await AcquireAsync(models, cancellation).ConfigureAwait(false);
        connection.KeepAlive = true;
    }

    /// <summary>
    /// Waits for the lease so that a worker in the middle of a recording is not killed under it;
    /// only engine disposal can cancel this wait.
    /// </summary>
    public async Task ReleaseAsync()
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        await _lease.WaitAsync(linked.Token).ConfigureAwait(false);
        try { StopWorker(); }
        finally { _lease.Release(); }
    }

    /// <summary>
    /// On success the returned Connection owns the lease; on any failure this method stops the
    /// worker and releases the lease itself, so callers never do.
    /// </summary>
    private async Task<Connection> AcquireAsync(string models,
        CancellationToken cancellation)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation,
            _lifetime.Token);
        await _lease.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            // Bounds model mapping and first decoder construction.
            linked.CancelAfter(TimeSpan.FromSeconds(60));
            await EnsureReadyAsync(models, linked.Token).ConfigureAwait(false);
            // Both fields are non-null here because EnsureReadyAsync set them while this caller
            // holds the lease.
            return new Connection(this, _worker!, _pipe!);
        }
        catch
        {
            StopWorker();
            _lease.Release();
            throw;
        }
    }

    private async Task EnsureReadyAsync(string models, CancellationToken cancellation)
    {
        if (!LocalJapaneseModels.IsReady(models))
            throw new RecognitionFailedException(
                "Local Japanese models are not installed",
                "windows.flash.localModelMissing");
        var identity = LocalJapaneseModels.Identity(models);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var worker = _worker;
            // Reuse needs a live process, a connected pipe and the same model identity; changing
            // the models therefore restarts the worker.
            if (worker is not null && !worker.HasExited && _pipe is { IsConnected: true }
                && _identity == identity)
                return;
        }
        StopWorker();
        // Each launch gets a new GUID-suffixed pipe name, passed to the child as the argument
        // after the worker flag; the server accepts one instance.
        var name = LocalSpeechProtocol.PipePrefix + Guid.NewGuid().ToString("N");
        var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous, 8192, 8192);
        var start = new ProcessStartInfo(_executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            WorkingDirectory = Path.GetDirectoryName(_executable)!,
        };
        start.ArgumentList.Add("--local-recognition-worker");
        start.ArgumentList.Add(name);
        // Limits the child's OpenBLAS thread pool to one thread.
        start.Environment["OPENBLAS_NUM_THREADS"] = "1";
        var process = new Process { StartInfo = start };
        process.OutputDataReceived += static (_, _) => { };
        process.ErrorDataReceived += static (_, _) => { };
        // Publishing the fields and starting the process under the lock, after the disposed check,
        // means a concurrent Dispose either throws here first or finds and stops this process.
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _pipe = pipe;
            _worker = process;
            process.Start();
            _attach(process);
            // The diagnostic child's native output is not a product interface.
            // Drain both streams instead of decoding its native warnings.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }
        // Cancelled once either the handshake or the exit wait settles, so that the other task
        // ends too.
        using var startup = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        var handshake = HandshakeAsync(startup.Token);
        var exited = process.WaitForExitAsync(startup.Token);
        LocalSpeechReady ready = null!;
        Exception? failure = null;
        try
        {
            // If the process exits before the handshake finishes, caller cancellation is reported
            // as cancellation; otherwise it becomes an initialization failure.
            if (await Task.WhenAny(handshake, exited).ConfigureAwait(false) == exited &&
                !handshake.IsCompleted)
            {
                cancellation.ThrowIfCancellationRequested();
                throw new RecognitionFailedException(
                    "Local worker exited during initialization",
                    "windows.flash.localRecognitionFailed");
            }
            ready = await handshake.ConfigureAwait(false);
        }
        catch (Exception caught)
        {
            failure = caught;
        }
        // Both tasks are awaited before leaving so neither keeps running or leaves an unobserved
        // exception. The first failure is then rethrown with its original stack, and AcquireAsync
        // stops the worker.
        startup.Cancel();
        try { await handshake.ConfigureAwait(false); }
        catch (Exception) { }
        try { await exited.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        // A protocol version mismatch also fails through AcquireAsync, which stops the worker.
        if (ready.Version != LocalSpeechProtocol.Version) throw new InvalidDataException("Local worker version mismatch");
        // The identity is recorded only after a valid Ready frame, so reuse and IsWarm both
        // require a completed handshake.
        _identity = identity;
        LastLoadMilliseconds = ready.LoadMilliseconds;
        LastLoad = ready;
        Log.Info(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"local recognition ready: load_ms={ready.LoadMilliseconds:F1} " +
            $"protocol={ready.Version}"));

        // Waits for the child to connect and sends Initialize with the protocol version, the
        // models and hints (a recording's hints first, otherwise the InitialHints callback).
        // Exactly one Ready frame is expected; any other frame becomes a failure.
        async Task<LocalSpeechReady> HandshakeAsync(CancellationToken token)
        {
            await pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
            await pipe.WriteJsonAsync(LocalSpeechPacket.Initialize,
                    new LocalSpeechInitialize(LocalSpeechProtocol.Version, models, _hints ?? InitialHints?.Invoke()),
                    token)
                .ConfigureAwait(false);
            var frame = await pipe.ReadAsync(token).ConfigureAwait(false);
            if (frame.Kind != LocalSpeechPacket.Ready)
                throw Failure(frame);
            return frame.Json<LocalSpeechReady>();
        }
    }

    /// <summary>
    /// Maps a worker Error code to a user-facing exception; non-Error frames use code "protocol"
    /// and give the generic failure. The log shows the code only when it starts with
    /// worker_failed_, otherwise the packet kind, so an Error carrying "models_missing" logs
    /// "Error" and returns localModelMissing.
    /// </summary>
    private static RecognitionFailedException Failure(LocalSpeechFrame frame)
    {
        var code = frame.Kind == LocalSpeechPacket.Error
            ? frame.Json<LocalSpeechError>().Code
            : "protocol";
        Log.Warn("local recognition worker response: " +
            (code.StartsWith("worker_failed_", StringComparison.Ordinal) ? code : frame.Kind.ToString()));
        return code switch
        {
            "japanese_only" => new RecognitionFailedException(
                "Local recognition supports Japanese",
                "windows.flash.localJapaneseOnly"),
            "models_missing" => new RecognitionFailedException(
                "Local model bundle is unavailable",
                "windows.flash.localModelMissing"),
            _ => new RecognitionFailedException("Local recognition worker failed",
                "windows.flash.localRecognitionFailed"),
        };
    }

    /// <summary>
    /// With expected set, only that specific process is stopped; if the worker has been replaced
    /// since, nothing happens. The whole process tree is killed and awaited for up to 3 seconds.
    /// The identity is cleared even when no worker exists.
    /// </summary>
    private void StopWorker(Process? expected = null)
    {
        lock (_gate)
        {
            if (expected is not null && !ReferenceEquals(_worker, expected))
                return;
            _pipe?.Dispose();
            _pipe = null;
            if (_worker is { } worker)
            {
                try
                {
                    if (!worker.HasExited) { worker.Kill(true); worker.WaitForExit(3000); }
                }
                catch (InvalidOperationException) { }
                worker.Dispose();
                _worker = null;
            }
            _identity = null;
        }
    }

    /// <summary>
    /// The disposed flag makes this idempotent; cancelling _lifetime first releases every wait
    /// linked to it before the worker is stopped.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        _lifetime.Cancel();
        StopWorker();
    }

    /// <summary>
    /// Starts a recording and waits until the worker has accepted Start, checks the header, streams
    /// the samples and then finalizes through the recording's own TranscribeAsync.
    /// </summary>
    private async Task<string> ReplayAsync(RecognitionRequest request, string models,
        CancellationToken cancellation)
    {
        using var recording = new Recording(this, models, false);
        recording.Begin(16000, request.Language, request.VocabularyPrompt,
            static _ => { }, cancellation);
        await recording.Ready.WaitAsync(cancellation).ConfigureAwait(false);
        using var reader = new BinaryReader(File.OpenRead(request.WavPath));
        var header = reader.ReadBytes(44);
        // Requires RIFF/WAVE, format tag 1, one channel, 16000 Hz, 16 bits and a "data" tag at
        // offset 36; the data length field is not read, so samples are taken up to end of file.
        if (header.Length != 44 || Encoding.ASCII.GetString(header, 0, 4) != "RIFF" ||
            Encoding.ASCII.GetString(header, 8, 4) != "WAVE" ||
            BitConverter.ToInt16(header, 20) != 1 ||
            BitConverter.ToInt16(header, 22) != 1 ||
            BitConverter.ToInt32(header, 24) != 16000 ||
            BitConverter.ToInt16(header, 34) != 16 ||
            Encoding.ASCII.GetString(header, 36, 4) != "data")
            throw new InvalidDataException("Recovery WAV must be canonical mono PCM16 at 16 kHz");
        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
            // Chunks hold up to 1600 samples, which is 0.1 s at 16 kHz. With 3201 bytes left the
            // count is 1600; a single trailing byte gives a count of 0 and the file is rejected as
            // truncated.
            var count = (int)Math.Min(1600, (reader.BaseStream.Length - reader.BaseStream.Position) / 2);
            if (count == 0) throw new InvalidDataException("Truncated recovery WAV");
            var samples = new short[count];
            for (var index = 0; index < count; index += 1) samples[index] = reader.ReadInt16();
            await recording.EnqueueRecoveryAsync(samples, cancellation).ConfigureAwait(false);
        }
        return await recording.TranscribeAsync(request, cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Represents a held lease on the worker. Dispose releases it exactly once, and stops the
    /// worker first unless KeepAlive was set.
    /// </summary>
    private sealed class Connection : IDisposable
    {
        private readonly LocalSpeechEngine _owner;
        private int _released;
        public readonly Process Process;
        public readonly NamedPipeServerStream Pipe;
        public bool KeepAlive;

        public Connection(LocalSpeechEngine owner, Process process,
            NamedPipeServerStream pipe)
        {
            _owner = owner;
            Process = process;
            Pipe = pipe;
        }

        /// <summary>
        /// Passes its own process so that a later, replacement worker is never stopped by a stale
        /// connection.
        /// </summary>
        public void Abort() => _owner.StopWorker(Process);

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) != 0) return;
            if (!KeepAlive) Abort();
            _owner._lease.Release();
        }
    }

    /// <summary>
    /// Carries one utterance: Append or EnqueueRecoveryAsync feed the channel, RunAsync drains it
    /// into the pipe, and ReceiveAsync reads worker frames at the same time.
    /// </summary>
    private sealed class Recording : IIncrementalRecognitionSession, IRecognitionEngine,
        IRecordingRecognitionFailure, IVocabularyHints, IDisposable
    {
        private readonly LocalSpeechEngine _owner;
        private readonly string _models;
        private readonly bool _recover;
        /// <summary>
        /// RunAsync is the only reader. When the channel is full, WriteAsync waits, while the
        /// TryWrite in Append fails and is treated as overflow.
        /// </summary>
        private readonly Channel<short[]> _frames = Channel.CreateBounded<short[]>(
            new BoundedChannelOptions(300)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait,
            });
        /// <summary>
        /// Completes once the worker acknowledges Start; continuations run asynchronously so that
        /// awaiters do not run inline inside RunAsync.
        /// </summary>
        private readonly TaskCompletionSource _started = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        private CancellationTokenSource? _lifetime;
        private CancellationToken _recordingLifetime;
        private Task<LocalSpeechFinal>? _run;
        private Action<string>? _preview;
        private string _language = "";
        /// <summary>
        /// Samples accepted but not yet written to the pipe; Append caps it at 480000, which is 30
        /// s at 16 kHz.
        /// </summary>
        private int _queuedSamples;
        private int _disposed;
        /// <summary>
        /// Once set, Append drops all further audio.
        /// </summary>
        private int _streamFailed;
        private long _sentSamples;
        private bool _finishSent;
        private bool _cancelRequested;
        private string[]? _hints;

        public event Action? Failed;

        public Recording(LocalSpeechEngine owner, string models, bool recover)
        {
            _owner = owner;
            _models = models;
            _recover = recover;
        }

        public Task Ready => _started.Task;

        /// <summary>
        /// Hints are read when RunAsync builds the Start message, so they reach this recording only
        /// if set before that; they are also stored on the engine for the next worker launch.
        /// </summary>
        public void UseHints(IReadOnlyList<string> hints)
        {
            _hints = hints.ToArray();
            _owner._hints = _hints;
        }

        /// <summary>
        /// Can be called only once and only at 16 kHz; RunAsync runs in the background under a
        /// token linked to the caller's lifetime and to the engine's lifetime.
        /// </summary>
        public void Begin(int sampleRate, string language, string? prompt,
            Action<string> preview, CancellationToken lifetime)
        {
            if (_lifetime is not null) throw new InvalidOperationException("Recording already started");
            if (sampleRate != 16000) throw new ArgumentOutOfRangeException(nameof(sampleRate));
            _language = language;
            _preview = preview;
            _recordingLifetime = lifetime;
            _lifetime = CancellationTokenSource.CreateLinkedTokenSource(lifetime,
                _owner._lifetime.Token);
            _run = Task.Run(() => RunAsync(_lifetime.Token));
        }

        /// <summary>
        /// Copies the frame because the caller's buffer is not kept. If 479000 samples are already
        /// queued, appending 1600 makes 480600, which is over the cap: the count is rolled back,
        /// the stream is marked failed and the channel is completed with a mic error that ends
        /// RunAsync's loop.
        /// </summary>
        public void Append(short[] samples, int count)
        {
            if (Volatile.Read(ref _disposed) != 0 ||
                Volatile.Read(ref _streamFailed) != 0) return;
            if (count == 0) return;
            if (count < 0 || count > samples.Length || count > LocalSpeechProtocol.MaximumAudioSamples)
                throw new InvalidDataException("Invalid local speech capture frame");
            var frame = new short[count];
            Array.Copy(samples, frame, count);
            if (Interlocked.Add(ref _queuedSamples, count) <= 480000 &&
                _frames.Writer.TryWrite(frame)) return;
            Interlocked.Add(ref _queuedSamples, -count);
            Interlocked.Exchange(ref _streamFailed, 1);
            _frames.Writer.TryComplete(new RecognitionFailedException(
                "Local speech input queue overflowed",
                "dictation.flash.micError"));
        }

        /// <summary>
        /// Waits for channel space instead of failing and skips the sample cap; the count is rolled
        /// back if the write is cancelled or fails.
        /// </summary>
        public async Task EnqueueRecoveryAsync(short[] samples, CancellationToken cancellation)
        {
            Interlocked.Add(ref _queuedSamples, samples.Length);
            try { await _frames.Writer.WriteAsync(samples, cancellation).ConfigureAwait(false); }
            catch
            {
                Interlocked.Add(ref _queuedSamples, -samples.Length);
                throw;
            }
        }

        private async Task<LocalSpeechFinal> RunAsync(CancellationToken cancellation)
        {
            Connection? connection = null;
            Task<LocalSpeechFinal?>? received = null;
            var id = Guid.Empty;
            try
            {
                // Only "ja", an empty language and "auto" are accepted.
                if (_language != "ja" && _language != "" && _language != "auto")
                    throw new RecognitionFailedException(
                        "Local recognition supports Japanese",
                        "windows.flash.localJapaneseOnly");
                connection = await _owner.AcquireAsync(_models, cancellation).ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                id = Guid.NewGuid();
                await WriteJsonAsync(connection.Pipe, LocalSpeechPacket.Start,
                    new LocalSpeechStart(id, _language, _hints))
                    .ConfigureAwait(false);
                // The Started reply has a 5-second deadline linked only to the engine lifetime,
                // not to the recording's cancellation.
                using (var startDeadline = CancellationTokenSource.CreateLinkedTokenSource(
                    _owner._lifetime.Token))
                {
                    startDeadline.CancelAfter(TimeSpan.FromSeconds(5));
                    var accepted = await connection.Pipe.ReadAsync(startDeadline.Token)
                        .ConfigureAwait(false);
                    if (accepted.Kind != LocalSpeechPacket.Started ||
                        accepted.Json<LocalSpeechText>().Recording != id)
                        throw Failure(accepted);
                }
                // Uses only the engine lifetime, so cancelling the recording does not stop the
                // reader; the cancellation path relies on it to see the Canceled reply.
                received = ReceiveAsync(connection.Pipe, id, _owner._lifetime.Token);
                // A worker error or stale frame completes the channel with that exception, which
                // ends the send loop with it.
                _ = received.ContinueWith(task =>
                {
                    if (task.IsFaulted) _frames.Writer.TryComplete(task.Exception!.GetBaseException());
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                // Ready is released only after the Started reply carries this recording's id.
                _started.TrySetResult();
                // Ends normally when TranscribeAsync or Dispose completes the writer.
                await foreach (var frame in _frames.Reader.ReadAllAsync(cancellation)
                    .ConfigureAwait(false))
                {
                    try
                    {
                        cancellation.ThrowIfCancellationRequested();
                        using var io = CancellationTokenSource.CreateLinkedTokenSource(
                            _owner._lifetime.Token);
                        io.CancelAfter(TimeSpan.FromSeconds(5));
                        await connection.Pipe.WriteAsync(LocalSpeechPacket.Audio,
                                LocalSpeechProtocol.Pcm(frame, frame.Length), io.Token)
                            .ConfigureAwait(false);
                        // Counts only samples that were actually written; the final result is
                        // checked against this count.
                        _sentSamples += frame.Length;
                    }
                    finally { Interlocked.Add(ref _queuedSamples, -frame.Length); }
                }
                // Set before Finish is written so that ReceiveAsync accepts a Final that arrives
                // straight after it.
                Volatile.Write(ref _finishSent, true);
                await WriteJsonAsync(connection.Pipe, LocalSpeechPacket.Finish,
                    new LocalSpeechText(id, "")).ConfigureAwait(false);
                var final = await received.WaitAsync(cancellation).ConfigureAwait(false)
                    ?? throw new InvalidDataException("Unexpected local speech cancellation");
                // For example, 48000 sent samples give 3.0 s; the worker's figure must match
                // within 1e-5 s.
                if (!double.IsFinite(final.AudioSeconds) ||
                    Math.Abs(final.AudioSeconds - _sentSamples / 16000.0) > 0.00001)
                    throw new InvalidDataException("Local worker audio sample count mismatch");
                // A completed exchange leaves the worker reusable, so disposing the connection
                // keeps it.
                connection.KeepAlive = true;
                _owner.LastResult = final;
                cancellation.ThrowIfCancellationRequested();
                return final;
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Tries to keep the worker. With no Start sent it is idle and kept. Otherwise
                // Cancel is sent, and ReceiveAsync returns null on Canceled. A non-null result
                // means a Final was taken first, so the acknowledgement is read here. A timeout, a
                // bad acknowledgement, an already completed receive or engine disposal all lead to
                // the worker being stopped.
                if (connection is not null && !connection.KeepAlive
                    && !_owner._lifetime.IsCancellationRequested)
                {
                    if (id == Guid.Empty) connection.KeepAlive = true;
                    else if (received is { IsCompleted: false })
                    {
                        try
                        {
                            Volatile.Write(ref _cancelRequested, true);
                            await WriteJsonAsync(connection.Pipe,
                                    LocalSpeechPacket.Cancel,
                                    new LocalSpeechText(id, ""))
                                .ConfigureAwait(false);
                            if (await received.WaitAsync(TimeSpan.FromSeconds(3))
                                .ConfigureAwait(false) is not null)
                            {
                                using var ackDeadline =
                                    CancellationTokenSource.CreateLinkedTokenSource(
                                        _owner._lifetime.Token);
                                ackDeadline.CancelAfter(TimeSpan.FromSeconds(3));
                                var ack = await connection.Pipe.ReadAsync(
                                        ackDeadline.Token)
                                    .ConfigureAwait(false);
                                if (ack.Kind != LocalSpeechPacket.Canceled ||
                                    ack.Json<LocalSpeechText>().Recording != id)
                                    throw new InvalidDataException(
                                        "Local cancellation was not acknowledged");
                            }
                            connection.KeepAlive = true;
                        }
                        catch (Exception) { connection.Abort(); }
                    }
                }
                // Callers waiting on Ready see the cancellation instead of hanging.
                _started.TrySetCanceled(cancellation);
                throw;
            }
            catch (Exception caught)
            {
                // Also catches timeouts from the 5-second pipe deadlines, which are wrapped as
                // generic failures.
                Interlocked.Exchange(ref _streamFailed, 1);
                var failure = caught as RecognitionFailedException ?? new RecognitionFailedException(
                    "Local speech failed: " + caught.GetType().Name,
                    "windows.flash.localRecognitionFailed");
                // A recovering session whose stream had already started only logs the failure and
                // does not raise Failed, because TranscribeAsync will replay the saved WAV.
                var suppress = _recover && _started.Task.IsCompletedSuccessfully;
                _started.TrySetException(failure);
                if (suppress)
                    Log.Warn("local recognition stream failed; retaining complete audio for saved-WAV recovery after stop");
                else Failed?.Invoke();
                throw failure;
            }
            finally
            {
                // The worker is stopped before awaiting the reader so that disposing the pipe ends
                // its pending read. Disposing the connection then returns the lease, and leftover
                // frames are drained to keep the queued count accurate.
                if (connection is not null && !connection.KeepAlive) connection.Abort();
                if (received is not null)
                {
                    try { await received.ConfigureAwait(false); }
                    catch (Exception) { }
                }
                connection?.Dispose();
                while (_frames.Reader.TryRead(out var frame))
                    Interlocked.Add(ref _queuedSamples, -frame.Length);
            }
        }

        /// <summary>
        /// Each control message gets a 5-second deadline tied only to the engine lifetime, so
        /// Cancel can still be sent after the recording was cancelled.
        /// </summary>
        private async Task WriteJsonAsync<T>(Stream pipe, LocalSpeechPacket kind, T message)
        {
            using var io = CancellationTokenSource.CreateLinkedTokenSource(
                _owner._lifetime.Token);
            io.CancelAfter(TimeSpan.FromSeconds(5));
            await pipe.WriteJsonAsync(kind, message, io.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Previews go to the callback. A Final counts only after Finish and with a matching id,
        /// and is skipped once cancel was requested. Canceled is valid only after a cancel request.
        /// Any other frame becomes a Failure.
        /// </summary>
        private async Task<LocalSpeechFinal?> ReceiveAsync(Stream pipe, Guid id,
            CancellationToken cancellation)
        {
            while (true)
            {
                var frame = await pipe.ReadAsync(cancellation).ConfigureAwait(false);
                if (frame.Kind == LocalSpeechPacket.Preview)
                {
                    var text = frame.Json<LocalSpeechText>();
                    if (text.Recording != id || text.Text is null)
                        throw new InvalidDataException("Stale local speech preview");
                    _preview?.Invoke(text.Text);
                    continue;
                }
                if (frame.Kind == LocalSpeechPacket.Final)
                {
                    var result = frame.Json<LocalSpeechFinal>();
                    if (!Volatile.Read(ref _finishSent) || result.Recording != id || result.Text is null)
                        throw new InvalidDataException("Stale local speech final result");
                    if (!Volatile.Read(ref _cancelRequested)) return result;
                    continue;
                }
                if (frame.Kind == LocalSpeechPacket.Canceled)
                {
                    if (!Volatile.Read(ref _cancelRequested) || frame.Json<LocalSpeechText>().Recording != id)
                        throw new InvalidDataException("Stale local speech cancellation");
                    return null;
                }
                throw Failure(frame);
            }
        }

        /// <summary>
        /// Completing the writer lets RunAsync send Finish. After 30 s, or on caller cancellation,
        /// the recording's lifetime is cancelled. A cancellation caused only by the deadline
        /// becomes a deadline failure, and a worker failure in a recovering session replays the
        /// whole saved WAV.
        /// </summary>
        public async Task<string> TranscribeAsync(RecognitionRequest request,
            CancellationToken cancellation)
        {
            if (_run is null || _lifetime is null)
                throw new InvalidOperationException("Recording not started");
            _frames.Writer.TryComplete();
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            deadline.CancelAfter(TimeSpan.FromSeconds(30));
            using var cancel = deadline.Token.Register(_lifetime.Cancel);
            var clock = Stopwatch.StartNew();
            try
            {
                var final = await _run.ConfigureAwait(false);
                // Caller cancellation wins even when a result arrived.
                cancellation.ThrowIfCancellationRequested();
                Log.Info(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"local recognition: stop_ms={clock.Elapsed.TotalMilliseconds:F1} " +
                    $"online_ms={final.OnlineMilliseconds:F1} " +
                    $"correction_ms={final.CorrectionMilliseconds:F1} accepted={final.CorrectionsAccepted} " +
                    $"rejected={final.CorrectionsRejected} correction_failures={final.CorrectionFailures}"));
                return TranscriptCleanup.Process(final.Text!, request.DurationSeconds);
            }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested &&
                                                    !_recordingLifetime.IsCancellationRequested)
            {
                throw new RecognitionFailedException(
                    "Local speech finalization exceeded its deadline",
                    "windows.flash.localRecognitionFailed");
            }
            catch (RecognitionFailedException)
                when (_recover && !cancellation.IsCancellationRequested &&
                      !_recordingLifetime.IsCancellationRequested)
            {
                Log.Warn("local recognition: retrying the complete saved recording after worker failure");
                return await _owner.ReplayAsync(request, _models,
                    cancellation).ConfigureAwait(false);
            }
            finally
            {
                cancel.Dispose();
                // Runs after any replay finishes, and disposes this recording.
                Dispose();
            }
        }

        /// <summary>
        /// Idempotent. It completes the queue and cancels the run, and defers disposing the linked
        /// source until RunAsync ends, because the run still uses its token; reading Exception
        /// marks a fault as observed.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _frames.Writer.TryComplete();
            _lifetime?.Cancel();
            if (_run is not null)
            {
                _ = _run.ContinueWith(static (task, state) =>
                {
                    _ = task.Exception;
                    ((CancellationTokenSource)state!).Dispose();
                }, _lifetime, TaskScheduler.Default);
            }
        }
    }
}
