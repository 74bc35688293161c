/*
 * Runs the whisper engine end to end through DictationCoordinator and RecognitionRouter, with
 * ResidentWhisperEngine launching a server from a given path and holding a WhisperCliEngine as its
 * fallback. Each test drives either a coordinator that records from a generated tone WAV, or the
 * engine directly with short tone files. Desk collects what would be pasted or shown, and History
 * turns inserted text into HistoryStore entries. Every server process the engine launches is
 * queued in _started and attached to _job, and Dispose disposes that job before deleting the temp
 * root.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Ralnovia.Core;
using Ralnovia.Core.Audio;
using Ralnovia.Core.Clipboard;
using Ralnovia.Core.Dictation;
using Ralnovia.Core.Recognition;
using Ralnovia.Core.Seams;
using Ralnovia.Core.Settings;
using Ralnovia.Platform;
using Ralnovia.Platform.Audio;

namespace Ralnovia.Tests;

/// <summary>The whisper engine as AppHost joins it: the resident server and whisper-cli are the
/// whisper.cpp stand-in, the microphone a tone WAV; only the clipboard and keystrokes, the
/// foreground window and the HUD are stood in.</summary>
public sealed class WhisperDictationTests : IDisposable
{
    /// <summary>The clipboard/keystroke side, the foreground window (another app's) and the HUD.</summary>
    private sealed class Desk : IPasteSink, ITypingSink, IForegroundProbe, IDictationFeedback, IRecordingKeyHook
    {
        /// <summary>
        /// Holds every text passed to WriteClipboard, plus "copied:"-prefixed text from the copy
        /// callback given in Coordinator; tests compare its whole content.
        /// </summary>
        public readonly ConcurrentQueue<string> Pasted = new();
        /// <summary>
        /// Preview texts and "flash:"-prefixed flash keys in arrival order; tests poll it to see
        /// live words.
        /// </summary>
        public readonly ConcurrentQueue<string> Shown = new();
        private object? _clipboard;
        public object? SnapshotClipboard() => _clipboard;
        public void ClipboardTurn(Action turn) => turn();
        public bool WriteClipboard(string text) { _clipboard = text; Pasted.Enqueue(text); return true; }
        /// <summary>
        /// Derived from Pasted, so each clipboard write raises the count by one, and so does each
        /// copy-callback entry.
        /// </summary>
        public long ChangeCount() => Pasted.Count;
        public void RestoreSnapshot(object? snapshot) => _clipboard = snapshot;
        public bool PostPaste() => true;
        public bool PostReturn(bool shift) => true;
        public void Settle() { }
        public bool PostUnicode(string chunk) => true;
        public void Pause() { }
        /// <summary>
        /// Always reports the foreground as another app's window.
        /// </summary>
        public InsertionTargetKind Current() => InsertionTargetKind.External;
        public void Listening(bool liveText) { }
        public void PreviewText(string text) => Shown.Enqueue(text);
        public void Level(double level) { }
        public void Processing() { }
        public void Hide() { }
        public void Flash(string key) => Shown.Enqueue("flash:" + key);
        public void Arm() { }
        public void Disarm() { }
    }

    /// <summary>AppHost.AddDictation: the text becomes a history entry.</summary>
    private sealed class History(HistoryStore store, AppPaths paths) : ITranscriptHistory
    {
        public void AddDictation(string text)
        {
            // Stamps the entry with the current Unix time in milliseconds and fixed owner and app
            // labels, with any blob going under paths.Blobs.
            var entry = TextCapture.MakeEntry(text, "owner", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                "Ralnovia", "jp.ralnovia.app", paths.Blobs, PrivateFiles.Reassert);
            // MakeEntry may return null, and then nothing is stored; DictateWithWhisper expects
            // exactly one entry for its pasted text.
            if (entry != null) store.Add(entry);
        }
    }

    // Spoken: a first phrase long enough to be recognised while recording, a pause, then the
    // mark's name as the tone code hears it; the dictionary spells it, spoken punctuation marks it.
    private const string Speech = "きょうは よいてんき です        はてなまく";

    /// <summary>
    /// Walks up from the test output directory until a folder holding Ralnovia.slnx is found.
    /// </summary>
    private static readonly string Root = FindRoot(AppContext.BaseDirectory);
    /// <summary>
    /// The executable's folder has the same name as the folder above the test's own output
    /// directory; only Windows adds .exe.
    /// </summary>
    private static readonly string StandIn = Path.Combine(Root, "stubs", "whisper", "bin",
        Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/', '\\')))!, "net10.0",
        OperatingSystem.IsWindows() ? "whisper-standin.exe" : "whisper-standin");

    /// <summary>
    /// A new GUID-named root per test instance, so tests never share settings, history or models.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "ralnovia-whisper-" + Guid.NewGuid().ToString("N"));
    private readonly AppPaths _paths;
    private readonly AppSettings _settings;
    private readonly HistoryStore _history;
    private readonly WorkerJob _job = new();
    /// <summary>
    /// Process ids in launch order; tests use the count as the number of servers started.
    /// </summary>
    private readonly ConcurrentQueue<int> _started = new();
    private readonly string _model;
    private readonly Desk _desk = new();

    public WhisperDictationTests()
    {
        _paths = new AppPaths(_root, _root);
        PrivateFiles.ProtectRoot(_paths.Root);
        var store = new SettingsStore(_paths.Settings, PrivateFiles.Reassert);
        store.Load();
        _settings = new AppSettings(store);
        // These writes come after AppSettings wraps the store: Japanese, the whisper engine, and
        // 1.5 seconds of silence to end a hands-free recording, which DictateWithWhisper waits on.
        store.Write("spoken_language", "ja", "");
        store.Write("recognition_engine", "whisper", "");
        store.Write("auto_stop_silence_seconds", 1.5, 10.0);
        _history = new HistoryStore(_paths.History, _paths.Blobs, PrivateFiles.Reassert);
        _history.Load();
        _model = Path.Combine(_root, "models", "ggml-base.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(_model)!);
        // Creates the file the engine's default model function points to.
        File.WriteAllText(_model, "model");
    }

    public void Dispose()
    {
        _job.Dispose();
        // Recursive, so models, WAVs, dictionary, settings and history all go with the root.
        Directory.Delete(_root, true);
    }

    private static string FindRoot(string directory) =>
        File.Exists(Path.Combine(directory, "Ralnovia.slnx")) ? directory : FindRoot(Path.GetDirectoryName(directory.TrimEnd('/', '\\'))!);

    /// <summary>
    /// Both the server and the WhisperCliEngine fallback read the model through functions, so a
    /// test can change the model between calls; the last callback runs for each launched server.
    /// </summary>
    private ResidentWhisperEngine Engine(string serverExe, Func<string>? model = null, Func<string?>? previewModel = null) =>
        new(serverExe, model ?? (() => _model), () => null, new WhisperCliEngine(StandIn, () => _model, () => null,
            _paths.DictationTemp, new ShortPathProvider(), previewModel), process =>
        {
            _started.Enqueue(process.Id);
            _job.Attach(process);
        });

    private DictationCoordinator Coordinator(ResidentWhisperEngine engine, string wav)
    {
        // The factory in the third slot throws if called, so the test fails if the router ever
        // reaches for that engine while whisper is selected.
        var router = new RecognitionRouter(_settings, engine,
            () => throw new InvalidOperationException("not the engine in use"), engine);
        var coordinator = new DictationCoordinator(_settings, _paths, new WavFileCapture(wav), router,
            _desk, _desk, _desk, new CuePlayer(Path.Combine(Root, "Ralnovia.App", "Resources", "Sounds")), _desk,
            new History(_history, _paths), _desk, text => _desk.Pasted.Enqueue("copied:" + text));
        // Live previews go through the same router as the final transcription.
        coordinator.Preview = router;
        return coordinator;
    }

    // The tone code in a quiet room: the microphone's own faint noise under it.
    private string Recording()
    {
        // The fixed seed 9 makes the added noise identical on every run.
        var random = new Random(9);
        // Next's upper bound is exclusive, so each sample moves by -30 to 30.
        var samples = Tones.Samples(Speech).Select(sample => (short)(sample + random.Next(-30, 31))).ToArray();
        var path = Path.Combine(_root, "speech.wav");
        using var writer = new WavFileWriter(path, Tones.Rate);
        writer.Append(samples, samples.Length);
        writer.Finish();
        return path;
    }

    private static bool Running(int id)
    {
        // GetProcessById throws ArgumentException when no process has that id, which counts as not
        // running.
        try { using var process = Process.GetProcessById(id); return !process.HasExited; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// Polls for up to 30 seconds, then fails with the given message.
    /// </summary>
    private static void WaitFor(Func<bool> condition, string what) =>
        Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(30)), what);

    /// <summary>
    /// Each call writes a new GUID-named tone WAV of text under the temp root and asks for
    /// Japanese.
    /// </summary>
    private Task<string> TranscribeAsync(IRecognitionEngine engine, string text, CancellationToken cancellation = default) =>
        engine.TranscribeAsync(new RecognitionRequest(Tones.Wav(_root, text, Guid.NewGuid() + ".wav"), "ja", "", 1.0), cancellation);

    [Fact]
    public async Task DictateWithWhisper()
    {
        // One tab-separated line: the spelling first, then the last word of Speech as heard.
        File.WriteAllText(Directory.CreateDirectory(_paths.Dictionary).FullName + "/ja.tsv", "ハテナマーク\tはてなまく\n");
        using var engine = Engine(StandIn);
        // The server is started before recording, so the final assertion shows recording reused
        // it.
        await engine.PrewarmAsync();
        var coordinator = Coordinator(engine, Recording());

        coordinator.Start(DictationMode.Fast, handsFree: true);
        // The first phrase is recognised by the server while the recording goes on: live words.
        WaitFor(() => _desk.Shown.Contains("きょうはよいてんきです"), "no live words");
        // The silence after the last word stops the recording; the rest is recognised after it.
        WaitFor(() => coordinator.Phase.Kind == DictationPhaseKind.Processing, "did not stop on silence");
        WaitFor(() => coordinator.Phase.Kind == DictationPhaseKind.Idle, "did not finish");

        // Only the final text is pasted: the phrase's spaces are gone and a full-width question
        // mark follows; the live preview never reaches Pasted.
        Assert.Equal(["きょうはよいてんきです？"], _desk.Pasted);
        var entry = Assert.Single(_history.Snapshot());
        Assert.True(entry.IsDictation);
        Assert.Equal("きょうはよいてんきです？", entry.Text);
        Assert.Equal("きょうはよいてんきです？", coordinator.LastTranscript);
        // Prewarm, live words and final recognition all went to one server process.
        Assert.Single(_started);
    }

    [Fact]
    public async Task ACancelledRecordingInsertsNothingAndKeepsTheServer()
    {
        using var engine = Engine(StandIn);
        var coordinator = Coordinator(engine, Recording());

        coordinator.Start(DictationMode.Fast, handsFree: true);
        WaitFor(() => !_desk.Shown.IsEmpty, "no live words");
        coordinator.Cancel();
        // Cancel returns the coordinator to Idle before it returns.
        Assert.Equal(DictationPhaseKind.Idle, coordinator.Phase.Kind);
        // Gives any late result 1.5 seconds to land before checking that nothing was pasted,
        // stored or kept as LastTranscript.
        await Task.Delay(1500);
        Assert.Empty(_desk.Pasted);
        Assert.Empty(_history.Snapshot());
        Assert.Null(coordinator.LastTranscript);

        // A recording cancelled while its words are sent neither falls back to whisper-cli nor
        // stops the server the next recording is sent to.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => TranscribeAsync(engine, "あ", new CancellationToken(canceled: true)));
        // The same engine still answers after the cancelled call.
        Assert.Equal("よる", await TranscribeAsync(engine, "よる"));
        // The cancelled call neither stopped that server nor launched another.
        Assert.True(Running(Assert.Single(_started)));
    }

    [Theory]
    [InlineData("missing")]
    [InlineData("not-a-program")]
    public async Task WithoutAServerWhisperCliAnswers(string server)
    {
        var serverExe = Path.Combine(_root, "whisper-server");
        // "missing" leaves no file at the path, and "not-a-program" puts a text file there; either
        // way no server is recorded as started, and WhisperCliEngine gives the answer.
        if (server == "not-a-program") File.WriteAllText(serverExe, "not a program");
        using var engine = Engine(serverExe);
        await engine.PrewarmAsync();
        Assert.Equal("あさ", await TranscribeAsync(engine, "あさ"));
        Assert.Empty(_started);
    }

    [Fact]
    public async Task TheServerStopsOnReleaseAndRestartsForAnotherModel()
    {
        var model = _model;
        using var engine = Engine(StandIn, () => model);
        await engine.PrewarmAsync();
        var first = Assert.Single(_started);
        // Release stops the server process that prewarm started.
        await engine.ReleaseAsync();
        Assert.False(Running(first));

        // Released, the next recording starts it again; another model, another server.
        Assert.Equal("あさ", await TranscribeAsync(engine, "あさ"));
        // A released engine launches a fresh server on its next transcription, making two
        // launches.
        Assert.Equal(2, _started.Count);
        var second = _started.Last();
        // The lambda captured this local, so the engine's model function now returns the new path.
        model = Path.Combine(_root, "models", "ggml-small.bin");
        File.WriteAllText(model, "model");
        Assert.Equal("よる", await TranscribeAsync(engine, "よる"));
        // A different model launches a third server and ends the second.
        Assert.Equal(3, _started.Count);
        Assert.False(Running(second));
        Assert.True(Running(_started.Last()));
    }

    [Fact]
    public async Task LiveWordsComeFromThePreviewModelWhenItIsHereAndWhisperStandsInForLocal()
    {
        var preview = Path.Combine(_root, "models", "ggml-tiny.bin");
        string? previewModel = null;
        // No file exists at this server path, and the preview-model function starts out returning
        // null.
        using var engine = Engine(Path.Combine(_root, "whisper-server"), previewModel: () => previewModel);
        var router = new RecognitionRouter(_settings, engine, () => engine, engine);
        // Not available while the preview-model function returns null.
        Assert.False(router.IsAvailable);

        previewModel = preview;
        File.WriteAllText(preview, "model");
        // Available once the preview-model path is set and the file exists at it.
        Assert.True(router.IsAvailable);
        // Trim drops surrounding whitespace from the preview text before the comparison.
        Assert.Equal("いま", (await router.PreviewAsync(Tones.Wav(_root, "いま"), "ja", "", 1.0, CancellationToken.None)).Trim());

        // Local Japanese chosen before its models are here: whisper stands in, for live words and the take's session.
        _settings.Store.Write("recognition_engine", "local_streaming", "");
        router.WhisperStandsInForLocal = () => true;
        Assert.True(router.IsAvailable);
        // With WhisperStandsInForLocal true, the local_streaming setting gets an
        // IncrementalWhisperSession from the router.
        Assert.IsType<IncrementalWhisperSession>(router.CreateSession());
        _settings.Store.Write("recognition_engine", "windows_online", "");
        // Under windows_online the router reports unavailable, even though WhisperStandsInForLocal
        // is still true.
        Assert.False(router.IsAvailable);
    }
}
