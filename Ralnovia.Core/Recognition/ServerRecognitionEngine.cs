/*
 * Sends dictation recordings to the selected server and keeps each request as a JSON file in a
 * queue directory until a definitive answer arrives. Both TranscribeAsync and the sessions from
 * CreateSession reach TranscribeForAsync. That method holds a one-slot semaphore that RetryAsync
 * and DiscardPending also take, so queue work runs one operation at a time. RecordAndSendAsync
 * checks the sign-in, builds the body with the saved dictionary, writes the queue file and hands
 * it to SendAsync. SendAsync deletes the file or keeps it depending on the server's answer.
 * Changed fires after queue files are added or removed.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ralnovia.Core.Logging;
using Ralnovia.Core.Seams;
using Ralnovia.Core.Settings;
using Ralnovia.Core.Text;

namespace Ralnovia.Core.Recognition;

/// <summary>
/// Hosted Ralnovia Server dictation over direct HTTPS. Durable request queue and idempotent
/// request IDs: each recording is written to disk before it is sent and stays there until
/// the server answers for good, so it can be sent again. No desktop cloud credentials.
/// </summary>
public sealed class ServerRecognitionEngine : IRecognitionEngine, IRecognitionSessionFactory
{
    /// <summary>
    /// Serialized content of one queue file; Id names the file and is passed to SendDictationAsync
    /// on every send of that recording, including retries.
    /// </summary>
    public sealed record Pending(string Id, string Origin, string KeyId, byte[] Body);
    /// <summary>
    /// Fixes the origin and key at CreateSession time, so a later change of sign-in makes this
    /// session's requests fail the check in RecordAndSendAsync instead of going to the new server.
    /// </summary>
    private sealed record BoundRecording(ServerRecognitionEngine Engine, string Origin, string KeyId)
        : IRecognitionEngine
    {
        public Task<string> TranscribeAsync(RecognitionRequest request, CancellationToken cancellation) =>
            Engine.TranscribeForAsync(request, Origin, KeyId, cancellation);
    }
    private readonly LorraliaSession _session;
    private readonly AppSettings _settings;
    private readonly AppPaths _paths;
    /// <summary>
    /// Single slot shared by recording, retry and discard; none of them touch the queue directory
    /// while another runs.
    /// </summary>
    private readonly SemaphoreSlim _queueTurn = new(1);
    private readonly string _queue;
    public event Action? Changed;
    public ServerRecognitionEngine(LorraliaSession session, AppSettings settings, AppPaths paths)
    {
        _session = session; _settings = settings; _paths = paths;
        // Own directory: queued recordings survive a restart.
        _queue = Path.Combine(paths.Root, "server-pending");
    }
    /// <summary>
    /// Counts only completed .json files; an in-progress .tmp write is never counted.
    /// </summary>
    public int PendingCount => Directory.Exists(_queue) ? Directory.GetFiles(_queue, "*.json").Length : 0;
    public IRecognitionEngine CreateSession() =>
        new BoundRecording(this, _settings.LorraliaOrigin, _session.KeyId);

    /// <summary>Request body with the at-record-time dictionary snapshot: the audio
    /// with its duration and SHA-256, the language, and up to 500 enabled
    /// spoken→written pairs of at most 100 characters each.</summary>
    public static byte[] RequestBody(byte[] wav, double duration, string language,
        DictionaryDocument dictionary) =>
        language is not ("ja" or "en")
            ? throw new RecognitionFailedException("Ralnovia Server currently supports Japanese and English speech.", "dictation.flash.whisperError")
            : JsonSerializer.SerializeToUtf8Bytes(new
        {
            audio = new
            {
                kind = "audio",
                data = Convert.ToBase64String(wav),
                durationMs = Math.Max(1, (int)Math.Round(duration * 1000)),
                sha256 = Convert.ToHexString(SHA256.HashData(wav)).ToLowerInvariant(),
            },
            language,
            dictionary = dictionary.Entries
                .Where(e => e.Enabled && e.Correct.Length > 0)
                .Select(e => new { spoken = e.Misheard.Length > 0 ? e.Misheard : e.Correct, written = e.Correct })
                .Where(e => new StringInfo(e.spoken).LengthInTextElements <= 100 &&
                           new StringInfo(e.written).LengthInTextElements <= 100)
                .Take(500).ToArray(),
        });

    public Task<string> TranscribeAsync(RecognitionRequest request, CancellationToken cancellation) =>
        TranscribeForAsync(request, _settings.LorraliaOrigin, _session.KeyId, cancellation);

    private async Task<string> TranscribeForAsync(RecognitionRequest request, string selectedOrigin,
        string? selectedKey, CancellationToken cancellation)
    {
        // If the caller cancels while waiting here, nothing has been read or written yet.
        await _queueTurn.WaitAsync(cancellation).ConfigureAwait(false);
        try { return await RecordAndSendAsync(request, selectedOrigin, selectedKey, cancellation).ConfigureAwait(false); }
        finally { _queueTurn.Release(); }
    }

    private async Task<string> RecordAndSendAsync(RecognitionRequest request, string selectedOrigin,
        string? selectedKey, CancellationToken cancellation)
    {
        var origin = LorraliaSession.CanonicalOrigin(selectedOrigin);
        // The request must match the current session exactly, in canonical origin and in key; a
        // null key always fails.
        if (!_session.IsSignedIn || _session.Origin != origin ||
            selectedKey is null || _session.KeyId != selectedKey)
            throw new RecognitionFailedException("Sign in to the selected Ralnovia Server first.", "windows.flash.serverSignIn");

        // Durable local copy first: the request is queued on disk before it is
        // sent, so a crash never strands speech. The saved dictionary is read
        // at record time so this request carries it too.
        var mergedPath = _paths.DictionaryFile(request.Language);
        // A missing dictionary file sends an empty dictionary rather than failing.
        var merged = File.Exists(mergedPath)
            ? DictionaryDocument.Parse(await File.ReadAllTextAsync(mergedPath, cancellation).ConfigureAwait(false))
            : DictionaryDocument.Empty;
        // A null duration becomes 0.001 s, which RequestBody turns into round(1.0) = 1 ms. An
        // unsupported language throws here, before any queue file exists.
        var body = RequestBody(await File.ReadAllBytesAsync(request.WavPath, cancellation).ConfigureAwait(false),
            request.DurationSeconds ?? 0.001, request.Language, merged);
        var id = Guid.CreateVersion7().ToString();
        var pending = new Pending(id, origin, selectedKey, body);
        Directory.CreateDirectory(_queue); // created on first use
        var path = Path.Combine(_queue, id + ".json");
        // Writing to .tmp and then moving it means a crash mid-write leaves no partial .json for
        // PendingCount or RetryAsync to read. The finally is a no-op after a successful move and
        // removes the partial file after a failed write.
        var temporary = path + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(pending), cancellation).ConfigureAwait(false);
            File.Move(temporary, path);
        }
        finally
        {
            File.Delete(temporary);
        }
        Changed?.Invoke();
        try
        {
            // Once saved, a recording cancelled by the caller is deleted rather than kept for Send
            // Again, both here and if cancellation ends the send.
            cancellation.ThrowIfCancellationRequested();
            return await SendAsync(pending, path, cancellation).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            File.Delete(path);
            Changed?.Invoke();
            throw;
        }
    }

    /// <summary>
    /// RetryAsync passes deleteOnSuccess false so it can delete the file only after its callback
    /// has taken the text.
    /// </summary>
    private async Task<string> SendAsync(Pending pending, string path, CancellationToken cancellation,
        bool deleteOnSuccess = true)
    {
        // A recording queued under a different origin or key is never sent with the current
        // credentials; its file is left in place.
        if (_session.Origin != pending.Origin || _session.KeyId != pending.KeyId)
            throw new RecognitionFailedException("This recording belongs to an earlier server sign-in.", "windows.flash.serverPending");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The linked source also ends the request after 60 s. The catch below tells the two cases
        // apart by checking whether the caller's own token was cancelled.
        deadline.CancelAfter(TimeSpan.FromSeconds(60));
        var clock = Stopwatch.StartNew();
        try
        {
            using var response = await _session.SendDictationAsync(pending.Origin, pending.KeyId, pending.Body, pending.Id, deadline.Token).ConfigureAwait(false);
            var status = (int)response.StatusCode;
            Log.Info("dictation-latency id=" + pending.Id + " stage=server elapsed_ms=" + clock.ElapsedMilliseconds + " status=" + status);
            // The server's answer is sorted into three cases. A completed result returns its text.
            // A failed state of nothing_recognized or rewrite_failed deletes the file and throws.
            // A 4xx status other than 401, 408 or 429 also deletes and throws. Every other case
            // keeps the file and throws the pending error below, including another state, 3xx,
            // 5xx, 401, 408 or 429.
            if (status == 200)
            {
                using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(deadline.Token).ConfigureAwait(false));
                var root = document.RootElement;
                var state = root.GetProperty("state").GetString();
                if (state == "completed")
                {
                    // A missing or non-string recognizedText counts as an empty result, not an
                    // error.
                    var text = root.TryGetProperty("recognizedText", out var value) && value.ValueKind == JsonValueKind.String
                        ? value.GetString() ?? ""
                        : "";
                    if (deleteOnSuccess)
                    {
                        File.Delete(path);
                        Changed?.Invoke();
                    }
                    return text;
                }
                if (state == "failed" && root.TryGetProperty("failure", out var failure) &&
                    failure.GetString() is "nothing_recognized" or "rewrite_failed")
                {
                    File.Delete(path);
                    Changed?.Invoke();
                    throw new RecognitionFailedException("Ralnovia Server could not recognize this recording.", "windows.flash.serverFailed");
                }
            }
            else if (status is >= 400 and < 500 and not (401 or 408 or 429))
            {
                File.Delete(path);
                Changed?.Invoke();
                throw new RecognitionFailedException("Ralnovia Server refused the recording (HTTP " + status + ").", "windows.flash.serverFailed");
            }
            // The flash key windows.flash.serverPending marks every outcome whose file stays in
            // the queue.
            throw new RecognitionFailedException("Ralnovia Server did not complete the recording; kept for Send Again.", "windows.flash.serverPending");
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // The 60-second deadline elapsed, not the caller's cancellation.
            throw new RecognitionFailedException("Ralnovia Server timed out; recording kept for Send Again.", "windows.flash.serverPending");
        }
        catch (Exception error) when (error is HttpRequestException or JsonException)
        {
            throw new RecognitionFailedException("Ralnovia Server could not be reached; recording kept for Send Again.", "windows.flash.serverPending");
        }
        catch (RecognitionFailedException error) when (error.FlashKey == "dictation.flash.whisperError")
        {
            // The exceptions thrown inside the try carry other flash keys and pass through
            // unchanged. Only one raised with the whisperError key is rewritten into this sign-in
            // message, with the file kept.
            throw new RecognitionFailedException("Ralnovia Server requires sign-in; recording kept for Send Again.", "windows.flash.serverPending");
        }
        finally
        {
            // Always observed, across every outcome (success, rejection,
            // HTTP 401/5xx, timeout, offline...): the total server-path wait a
            // support log can prove without guessing.
            Log.Info("dictation-latency id=" + pending.Id + " stage=server-total elapsed_ms=" + clock.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Sends the queue files one by one, stopping at the first one that throws. That file and any
    /// not yet reached stay queued for a later retry.
    /// </summary>
    public async Task RetryAsync(Action<string> recovered, CancellationToken cancellation)
    {
        await _queueTurn.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            if (!Directory.Exists(_queue)) return;
            foreach (var path in Directory.GetFiles(_queue, "*.json"))
            {
                // An unreadable or null file ends the retry with an exception and stays on disk.
                var pending = JsonSerializer.Deserialize<Pending>(await File.ReadAllBytesAsync(path, cancellation).ConfigureAwait(false))
                    ?? throw new InvalidDataException("Invalid queued dictation");
                var text = await SendAsync(pending, path, cancellation, deleteOnSuccess: false).ConfigureAwait(false);
                // An empty result gets no callback, but its file is still deleted.
                if (text.Length > 0) recovered(text);
                // The delete comes after the callback, so if the callback throws, the file stays
                // queued and its text can be delivered again.
                File.Delete(path);
                Changed?.Invoke();
            }
        }
        finally { _queueTurn.Release(); }
    }

    /// <summary>
    /// Refuses immediately instead of waiting if a send or retry holds the slot.
    /// </summary>
    public void DiscardPending()
    {
        // The queue lock covers retry's enumeration and delivery too: no
        // recovered-result callback may run after deletion starts.
        if (!_queueTurn.Wait(0))
            throw new InvalidOperationException("A server request is still running.");
        try
        {
            // Only .json files are removed; Changed fires even when the directory is missing or
            // empty.
            if (Directory.Exists(_queue))
                foreach (var path in Directory.GetFiles(_queue, "*.json")) File.Delete(path);
            Changed?.Invoke();
        }
        finally { _queueTurn.Release(); }
    }
}
