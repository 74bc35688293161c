/*
 * Runs the local speech engine against a real worker process started through the launcher build.
 * It feeds the engine synthesized tone audio and checks transcripts, previews, failure keys and
 * worker reuse. The constructor finds the launcher next to the test output and gives the engine a
 * model-folder callback and the _workers queue, which collects the processes the engine reports so
 * tests can count them. RecordAsync runs a session in a fixed order: Begin, await Ready, then
 * Append in 1600-sample frames. TranscribeAsync then finishes the session.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Ralnovia.Core.Recognition;
using Ralnovia.Core.Seams;
using Ralnovia.Platform.Audio;

namespace Ralnovia.Tests;

/// <summary>The local Japanese engine as AppHost builds it, its worker started the way ralnovia.exe starts
/// it (the launcher project calls WorkerHost.Run as Program.Main does).</summary>
public sealed class LocalSpeechEngineTests : IDisposable
{
    readonly string _models = Path.Combine(Path.GetTempPath(), "ralnovia-models-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// One 60-second budget shared by every wait in a test, so a hung worker fails the test by
    /// cancellation instead of hanging it.
    /// </summary>
    readonly CancellationToken _deadline = new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;
    /// <summary>
    /// Assert.Single or Assert.Empty on this queue shows whether a worker was started once or not
    /// at all.
    /// </summary>
    readonly ConcurrentQueue<Process> _workers = new();
    readonly LocalSpeechEngine _engine;

    public LocalSpeechEngineTests()
    {
        // tests/Ralnovia.Tests/bin/<configuration>/<framework>/ -> tests/WorkerLauncher/bin/<configuration>/net10.0/
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // The trailing separator is trimmed so output names the framework folder itself. Four
        // Parent hops then climb bin, the configuration and Ralnovia.Tests to reach tests/. The
        // configuration name, such as Debug, is reused so the launcher comes from the matching
        // build.
        var launcher = Path.Combine(output.Parent!.Parent!.Parent!.Parent!.FullName, "WorkerLauncher", "bin",
            output.Parent.Name, "net10.0", OperatingSystem.IsWindows() ? "WorkerLauncher.exe" : "WorkerLauncher");
        _engine = new LocalSpeechEngine(launcher, () => _models, _workers.Enqueue);
    }

    public void Dispose()
    {
        _engine.Dispose();
        // Deleted recursively, and only if a test created the folder.
        if (Directory.Exists(_models)) Directory.Delete(_models, true);
    }

    /// <summary>A session as DictationCoordinator runs one: Begin, wait for Ready, then capture frames.</summary>
    async Task<IIncrementalRecognitionSession> RecordAsync(string text, ConcurrentQueue<string> previews,
        CancellationToken lifetime, string language = "ja")
    {
        // The assert both checks that the session is incremental and casts it to that interface.
        var session = Assert.IsAssignableFrom<IIncrementalRecognitionSession>(_engine.CreateSession());
        session.Begin(Tones.Rate, language, "", previews.Enqueue, lifetime);
        // Frames are appended only after Ready completes. A Ready that faults throws here.
        await session.Ready.WaitAsync(_deadline);
        var samples = Tones.Samples(text);
        // Tones output is always a whole number of 1600-sample blocks (100 ms at 16 kHz), so every
        // frame here is full. For example, "はい" is 17 600 samples, which makes eleven frames.
        for (var at = 0; at < samples.Length; at += 1600)
            session.Append(samples[at..], Math.Min(1600, samples.Length - at));
        return session;
    }

    /// <summary>
    /// The duration is the sample count divided by the rate, for example 17 600 / 16 000 = 1.1 s
    /// for "はい".
    /// </summary>
    Task<string> TranscribeAsync(IRecognitionEngine session, string text) =>
        session.TranscribeAsync(new RecognitionRequest(Path.Combine(_models, "unused.wav"), "ja", "",
            Tones.Samples(text).Length / (double)Tones.Rate), _deadline);

    [Fact]
    public async Task RecognizesJapaneseThroughASessionWithPreviews()
    {
        // A model bundle must exist before Begin; without one, Ready fails with the missing-model
        // key, as the next test shows.
        LocalModels.Ready(_models);
        var previews = new ConcurrentQueue<string>();
        var session = await RecordAsync("ありがとう ございます", previews, CancellationToken.None);

        // The final transcript drops the word-break space and gains a closing 。, while the newest
        // preview has no punctuation.
        Assert.Equal("ありがとうございます。", await TranscribeAsync(session, "ありがとう ございます"));
        Assert.Equal("ありがとうございます", previews.Last());
        Assert.True(_engine.IsWarm);
        Assert.Single(_workers);
    }

    [Fact]
    public async Task ReportsMissingModelsAndOtherLanguagesAndKeepsTheWorkerAcrossACancel()
    {
        // Nothing is started without a model bundle, nor for a language other than Japanese.
        foreach (var (language, flashKey) in new[] { ("ja", "windows.flash.localModelMissing"), ("en", "windows.flash.localJapaneseOnly") })
        {
            // Each failing Begin must raise Failed exactly once as well as faulting Ready.
            var failed = 0;
            var session = Assert.IsAssignableFrom<IIncrementalRecognitionSession>(_engine.CreateSession());
            ((IRecordingRecognitionFailure)session).Failed += () => failed++;
            session.Begin(Tones.Rate, language, "", _ => { }, CancellationToken.None);
            var error = await Assert.ThrowsAsync<RecognitionFailedException>(() => session.Ready.WaitAsync(_deadline));
            Assert.Equal((flashKey, 1), (error.FlashKey, failed));
            // Models are readied only after the Japanese pass, so the "en" pass fails on language
            // alone.
            if (language == "ja") LocalModels.Ready(_models);
        }
        Assert.Empty(_workers);

        // Escape while recording: the lifetime ends, the worker acknowledges the cancel and stays warm.
        using (var lifetime = new CancellationTokenSource())
        {
            var previews = new ConcurrentQueue<string>();
            var canceled = await RecordAsync("あいう", previews, lifetime.Token);
            while (previews.IsEmpty) await Task.Delay(20, _deadline);
            lifetime.Cancel();
            ((IDisposable)canceled).Dispose();
        }
        // The next session must reuse the same worker, so _workers still holds one process.
        var next = await RecordAsync("はい", new ConcurrentQueue<string>(), CancellationToken.None);
        Assert.Equal("はい", await TranscribeAsync(next, "はい"));
        Assert.True(_engine.IsWarm);
        Assert.Single(_workers);
    }
}
