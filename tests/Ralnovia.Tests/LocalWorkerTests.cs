using System.IO.Pipes;
using Ralnovia.Core.Recognition;
using Ralnovia.LocalRecognition;

namespace Ralnovia.Tests;

public sealed class LocalWorkerTests : IDisposable
{
    readonly string _models = Path.Combine(Path.GetTempPath(), "ralnovia-models-" + Guid.NewGuid().ToString("N"));
    readonly CancellationToken _deadline = new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token;

    public void Dispose()
    {
        if (Directory.Exists(_models)) Directory.Delete(_models, true);
    }

    /// <summary>The app's side as LocalSpeechEngine opens it: a pipe server the worker connects to, then Initialize.</summary>
    async Task<(NamedPipeServerStream Pipe, Task<int> Worker)> InitializedAsync(string models)
    {
        var name = LocalSpeechProtocol.PipePrefix + Guid.NewGuid().ToString("N");
        // A single pipe instance limited to the current user. The worker connects as its client.
        var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous, 8192, 8192);
        // WorkerHost.Run blocks until the pipe closes, so it runs off the test thread and its exit
        // code is awaited later.
        var worker = Task.Run(() => WorkerHost.Run(name));
        await pipe.WaitForConnectionAsync(_deadline);
        await pipe.WriteJsonAsync(LocalSpeechPacket.Initialize, new LocalSpeechInitialize(1, models), _deadline);
        return (pipe, worker);
    }

    async Task StartAsync(Stream pipe, Guid id, string language = "ja")
    {
        await pipe.WriteJsonAsync(LocalSpeechPacket.Start, new LocalSpeechStart(id, language), _deadline);
        var started = await pipe.ReadAsync(_deadline);
        // Started echoes the id of the recording it belongs to.
        Assert.Equal((LocalSpeechPacket.Started, id), (started.Kind, started.Json<LocalSpeechText>().Recording));
    }

    async Task SendAsync(Stream pipe, short[] samples)
    {
        for (var at = 0; at < samples.Length; at += 1600)
            await pipe.WriteAsync(LocalSpeechPacket.Audio, LocalSpeechProtocol.Pcm(samples[at..], Math.Min(1600, samples.Length - at)), _deadline);
    }

    /// <summary>The next packet that is not a preview.</summary>
    async Task<LocalSpeechFrame> AfterPreviewsAsync(Stream pipe)
    {
        LocalSpeechFrame frame;
        // Any number of previews, including none, may come before the next other packet.
        while ((frame = await pipe.ReadAsync(_deadline)).Kind == LocalSpeechPacket.Preview) { }
        return frame;
    }

    [Fact]
    public async Task RefusesWhatItCannotServeAndStopsWhenCanceled()
    {
        // A pipe name without a GUID suffix returns 2 without connecting. The same code comes back
        // below once the app side closes the pipe.
        Assert.Equal(2, WorkerHost.Run("ralnovia-local-not-a-guid"));

        var (pipe, worker) = await InitializedAsync(_models);
        using (pipe)
            Assert.Equal("models_missing", (await pipe.ReadAsync(_deadline)).Json<LocalSpeechError>().Code);
        Assert.Equal(2, await worker);

        (pipe, worker) = await InitializedAsync(LocalModels.Ready(_models));
        using (pipe)
        {
            Assert.Equal(LocalSpeechPacket.Ready, (await pipe.ReadAsync(_deadline)).Kind);
            var id = Guid.NewGuid();
            await StartAsync(pipe, id);
            await SendAsync(pipe, Tones.Samples("あいう"));
            // Cancel names the recording it ends and carries empty text.
            await pipe.WriteJsonAsync(LocalSpeechPacket.Cancel, new LocalSpeechText(id, ""), _deadline);
            var canceled = await AfterPreviewsAsync(pipe);
            Assert.Equal((LocalSpeechPacket.Canceled, id), (canceled.Kind, canceled.Json<LocalSpeechText>().Recording));
            // The worker stays ready for the next recording, which must be Japanese.
            await pipe.WriteJsonAsync(LocalSpeechPacket.Start, new LocalSpeechStart(Guid.NewGuid(), "en"), _deadline);
            // After Canceled the worker still answers a new Start, refusing any language other
            // than Japanese.
            Assert.Equal("japanese_only", (await pipe.ReadAsync(_deadline)).Json<LocalSpeechError>().Code);
        }
        Assert.Equal(2, await worker);
    }
}
