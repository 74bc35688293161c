using System.Net;
using Ralnovia.Core;
using Ralnovia.Core.Recognition;
using Ralnovia.Core.Seams;
using Ralnovia.Core.Settings;
using Ralnovia.Stubs;

namespace Ralnovia.Tests;

/// <summary>The ralnovia_server engine as AppHost joins it, against the stand-in server.</summary>
public sealed class ServerDictationTests : IDisposable
{
    /// <summary>Keeps the secret in memory in place of DPAPI, which Linux lacks.</summary>
    private sealed class MemorySecretStore : IServerSecretStore
    {
        public byte[]? Bytes;
        public byte[]? Read() => Bytes;
        public void Write(byte[] bytes) => Bytes = bytes;
        public void Delete() => Bytes = null;
    }

    /// <summary>Whisper and Windows speech, which the router must not ask for a ralnovia_server session.</summary>
    private sealed class OtherEngine : IRecognitionEngine
    {
        public Task<string> TranscribeAsync(RecognitionRequest request, CancellationToken cancellation) =>
            Task.FromResult("another engine");
    }

    /// <summary>
    /// A shared HttpClient plays the user's browser; opening the approval page is the approval.
    /// </summary>
    private static readonly HttpClient Browser = new();
    /// <summary>
    /// Each test instance gets its own root; Dispose deletes it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "ralnovia-server-" + Guid.NewGuid().ToString("N"));
    private readonly RalnoviaServer _server = new();
    private readonly MemorySecretStore _secrets = new();
    private readonly AppSettings _settings;
    private readonly LorraliaSession _session;
    private readonly ServerRecognitionEngine _engine;

    public ServerDictationTests()
    {
        var paths = new AppPaths(_root, _root);
        _settings = new AppSettings(new SettingsStore(paths.Settings));
        _settings.Store.Write("lorralia_origin", _server.Origin + "/", "");
        _settings.Store.Write("recognition_engine", "ralnovia_server", "");
        _session = new LorraliaSession(_secrets);
        _engine = new ServerRecognitionEngine(_session, _settings, paths);
    }

    public void Dispose()
    {
        _session.Dispose();
        _server.Dispose();
        Directory.Delete(_root, true);
    }

    // The browser the user approves in: the stand-in approves when its page is opened.
    private Task SignInAsync() => _session.SignInAsync(_settings.LorraliaOrigin,
        async uri => (await Browser.GetAsync(uri)).EnsureSuccessStatusCode(), CancellationToken.None);

    // As AppHost joins it: the router starts the session of the chosen engine.
    private Task<string> TranscribeAsync(string wav) =>
        new RecognitionRouter(_settings, new OtherEngine(), () => new OtherEngine(), _engine).CreateSession().TranscribeAsync(new RecognitionRequest(wav, "ja", "", null), CancellationToken.None);

    [Fact]
    public async Task DictatesThroughTheRalnoviaServer()
    {
        var changes = 0;
        _session.Changed += () => changes++;
        // The user approves in the browser only after the session has asked twice: till then it waits.
        var polls = 0;
        var waited = new TaskCompletionSource();
        // Polled fires on the server's thread, hence the interlocked count.
        _server.Polled += () => { if (Interlocked.Increment(ref polls) == 2) waited.TrySetResult(); };
        var page = new TaskCompletionSource<Uri>();
        var signIn = _session.SignInAsync(_settings.LorraliaOrigin, uri => { page.SetResult(uri); return Task.CompletedTask; },
            CancellationToken.None);
        // The call returns at the second poll unless sign-in ended early. The next line shows it
        // was still waiting for approval.
        await Task.WhenAny(waited.Task, signIn);
        Assert.False(signIn.IsCompleted);
        (await Browser.GetAsync(await page.Task)).EnsureSuccessStatusCode();
        await signIn;
        Assert.True(_session.IsSignedIn);
        // Sign-in raises Changed exactly once.
        Assert.Equal(1, changes);

        Assert.Equal("こんにちはせかい", await TranscribeAsync(Tones.Wav(_root, "こんにちは せかい")));
        Assert.Equal(0, _engine.PendingCount);
    }

    [Fact]
    public async Task NothingIsSentWithoutASignInToTheSelectedServer()
    {
        var error = await Assert.ThrowsAsync<RecognitionFailedException>(() => TranscribeAsync(Tones.Wav(_root, "あ")));
        // With no sign-in, nothing is queued; the user is asked to sign in.
        Assert.Equal("windows.flash.serverSignIn", error.FlashKey);

        await SignInAsync();
        // After the origin changes, the existing key does not apply to the new server.
        _settings.Store.Write("lorralia_origin", "https://elsewhere.example", "");
        error = await Assert.ThrowsAsync<RecognitionFailedException>(() => TranscribeAsync(Tones.Wav(_root, "あ")));
        Assert.Equal("windows.flash.serverSignIn", error.FlashKey);
        Assert.Equal(0, _engine.PendingCount);
    }

    [Fact]
    public async Task WhileTheServerIsDownOrRefusesTheKeyRecordingsWaitToBeSentAgainOrDiscarded()
    {
        await SignInAsync();
        // With the server down, the recording is kept for a later retry.
        _server.Stop();
        var error = await Assert.ThrowsAsync<RecognitionFailedException>(() => TranscribeAsync(Tones.Wav(_root, "あさ")));
        Assert.Equal("windows.flash.serverPending", error.FlashKey);
        Assert.Equal(1, _engine.PendingCount);

        _server.Start();
        var recovered = new List<string>();
        // Each recovered transcript is handed to the callback.
        await _engine.RetryAsync(recovered.Add, CancellationToken.None);
        Assert.Equal(["あさ"], recovered);
        Assert.Equal(0, _engine.PendingCount);

        // The key signed out elsewhere: the server answers 401, and the recording waits for a new sign-in.
        using (var elsewhere = new LorraliaSession(new MemorySecretStore { Bytes = _secrets.Bytes }))
            await elsewhere.SignOutAsync(CancellationToken.None);
        error = await Assert.ThrowsAsync<RecognitionFailedException>(() => TranscribeAsync(Tones.Wav(_root, "よる")));
        Assert.Equal("windows.flash.serverPending", error.FlashKey);
        Assert.Equal(1, _engine.PendingCount);
        // DiscardPending drops queued recordings without sending them.
        _engine.DiscardPending();
        Assert.Equal(0, _engine.PendingCount);
    }

    [Theory]
    [InlineData("", "Ralnovia Server could not recognize this recording.")]
    [InlineData(null, "Ralnovia Server refused the recording (HTTP 400).")]
    public async Task AFinalAnswerDropsTheRecording(string? tones, string message)
    {
        await SignInAsync();
        var wav = Path.Combine(_root, "not-a-recording.wav");
        // null writes a text file the server refuses with HTTP 400. An empty string gives a WAV of
        // 5 silent blocks (0.5 s) it cannot recognize.
        if (tones is null) File.WriteAllText(wav, "not a recording");
        else wav = Tones.Wav(_root, tones);

        var error = await Assert.ThrowsAsync<RecognitionFailedException>(() => TranscribeAsync(wav));
        Assert.Equal(message, error.Message);
        Assert.Equal("windows.flash.serverFailed", error.FlashKey);
        Assert.Equal(0, _engine.PendingCount);

        // Sent again from the queue, the same answer drops it too.
        _server.Stop();
        await Assert.ThrowsAsync<RecognitionFailedException>(() => TranscribeAsync(wav));
        _server.Start();
        error = await Assert.ThrowsAsync<RecognitionFailedException>(() => _engine.RetryAsync(_ => { }, CancellationToken.None));
        Assert.Equal(message, error.Message);
        Assert.Equal(0, _engine.PendingCount);
    }

    [Fact]
    public async Task SigningOutForgetsTheKeyHereAndOnTheServer()
    {
        await SignInAsync();
        var saved = _secrets.Bytes!;
        // A fresh session reading the stored bytes restores the origin and key id, as after a
        // restart.
        using (var restarted = new LorraliaSession(new MemorySecretStore { Bytes = saved }))
            Assert.Equal((_session.Origin, _session.KeyId), (restarted.Origin, restarted.KeyId));

        var changes = 0;
        _session.Changed += () => changes++;
        await _session.SignOutAsync(CancellationToken.None);
        Assert.False(_session.IsSignedIn);
        // Signing out deletes the stored secret.
        Assert.Null(_secrets.Bytes);
        Assert.Equal(1, changes);
        var error = await Assert.ThrowsAsync<RecognitionFailedException>(() => TranscribeAsync(Tones.Wav(_root, "あ")));
        Assert.Equal("windows.flash.serverSignIn", error.FlashKey);

        // A copy of the forgotten secret no longer opens the server.
        using var copy = new LorraliaSession(new MemorySecretStore { Bytes = saved });
        // An empty body is enough: the revoked key is refused before any audio is read.
        using var response = await copy.SendDictationAsync(copy.Origin!, copy.KeyId!, [], "late", CancellationToken.None);
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }
}
