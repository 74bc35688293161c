using System.Net;
using System.Security.Cryptography;
using Ralnovia.Core.Recognition;

namespace Ralnovia.Tests;

public class ModelDownloadTests : IDisposable
{
    /// <summary>
    /// 300,000 bytes, built the same way every run. The i / 251 term keeps the pattern from
    /// repeating every 256 bytes, so data written at a wrong offset does not match.
    /// </summary>
    private static readonly byte[] Body = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7 + i / 251)).ToArray();
    /// <summary>
    /// Lower-case hex, the form the artifacts are given.
    /// </summary>
    private static readonly string BodySha = Convert.ToHexString(SHA256.HashData(Body)).ToLowerInvariant();
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "ralnovia-models-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_directory)) Directory.Delete(_directory, true);
    }

    /// <summary>The network: serves <see cref="Body"/>, from the asked offset with a 206 when it honours Range (a 416 past its end).</summary>
    private sealed class Network(bool honoursRange) : HttpMessageHandler
    {
        /// <summary>
        /// Each request's URL and Range start, null when no Range header was sent.
        /// </summary>
        public List<(string Url, long? From)> Asked { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var from = request.Headers.Range?.Ranges.Single().From;
            Asked.Add((request.RequestUri!.ToString(), from));
            // A server that ignores Range always answers from byte 0 with a 200.
            var start = honoursRange ? (int)(from ?? 0) : 0;
            // For example, a request from 300,000 or beyond gets a 416.
            if (start >= Body.Length) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.RequestedRangeNotSatisfiable));
            return Task.FromResult(new HttpResponseMessage(start > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK)
            { Content = new ByteArrayContent(Body[start..]) });
        }
    }

    private sealed class Progress : IProgress<double>
    {
        public List<double> Seen { get; } = [];
        public void Report(double value) => Seen.Add(value);
    }

    private static ModelArtifact Artifact(string name, string sha = "") =>
        new(name, "http://127.0.0.1/models/" + name, Body.Length, sha.Length > 0 ? sha : BodySha);

    [Fact]
    public async Task DownloadsAModelWithProgressIntoPlace()
    {
        var network = new Network(true);
        var progress = new Progress();
        // The file is fetched from the base URL joined with "/" and the file name.
        var model = new WhisperModel("ggml-test.bin", "http://127.0.0.1/models", Body.Length, BodySha);
        await new ModelDownloader(new HttpClient(network)).DownloadAsync(model, _directory, progress, CancellationToken.None);

        // With no partial file present, exactly one request is made and it has no Range header.
        Assert.Equal(("http://127.0.0.1/models/ggml-test.bin", (long?)null), Assert.Single(network.Asked));
        Assert.Equal(Body, File.ReadAllBytes(Path.Combine(_directory, "ggml-test.bin")));
        Assert.False(File.Exists(Path.Combine(_directory, "ggml-test.bin.partial")));
        // The last progress report is exactly 1.
        Assert.Equal(1, progress.Seen[^1]);
        Assert.True(model.IsCompleteAt(Path.Combine(_directory, "ggml-test.bin")));
    }

    [Fact]
    public async Task ResumesRestartsAndRejectsByTheRules()
    {
        // By default the partial holds 100,000 bytes, a third of the body.
        async Task<(Network Network, string Final, Progress Progress)> FromHalf(string folder, bool honoursRange, string sha = "", int have = 100_000)
        {
            var directory = Path.Combine(_directory, folder);
            Directory.CreateDirectory(directory);
            File.WriteAllBytes(Path.Combine(directory, "m.bin.partial"), Body[..have]);
            var network = new Network(honoursRange);
            var progress = new Progress();
            await new ModelDownloader(new HttpClient(network)).DownloadAsync(Artifact("m.bin", sha), directory, progress, CancellationToken.None);
            return (network, Path.Combine(directory, "m.bin"), progress);
        }

        // A partial file is resumed from its end: Range asked, the 206 rest appended, progress counting what was there.
        var resumed = await FromHalf("resume", honoursRange: true);
        Assert.Equal(100_000L, Assert.Single(resumed.Network.Asked).From);
        Assert.Equal(Body, File.ReadAllBytes(resumed.Final));
        // The 100,000 bytes already on disk count, so the first report is already above one third.
        Assert.True(resumed.Progress.Seen[0] > 1.0 / 3);

        // A server that ignores Range sends the whole file with a 200: it replaces the partial, not appended to it.
        Assert.Equal(Body, File.ReadAllBytes((await FromHalf("restart", honoursRange: false)).Final));

        // A partial that already holds every byte is checked and moved into place, with nothing asked.
        var whole = await FromHalf("whole", honoursRange: true, have: Body.Length);
        Assert.Empty(whole.Network.Asked);
        Assert.Equal(Body, File.ReadAllBytes(whole.Final));

        // A sha256 mismatch fails and leaves neither the model nor its partial.
        await Assert.ThrowsAsync<InvalidDataException>(() => FromHalf("bad", true, new string('0', 64)));
        // The folder is left empty: neither m.bin nor m.bin.partial remains.
        Assert.Empty(Directory.GetFiles(Path.Combine(_directory, "bad")));

        // A name that is not a plain file name is refused before anything is asked.
        var network = new Network(true);
        foreach (var name in new[] { "../m.bin", ".." })
            await Assert.ThrowsAsync<ArgumentException>(() =>
                new ModelDownloader(new HttpClient(network)).DownloadAsync(Artifact(name), _directory, null, CancellationToken.None));
        // Neither refused name caused a request.
        Assert.Empty(network.Asked);
    }

    [Fact]
    public void RetriesWaitLongerUpToAnHour()
    {
        // The first retry waits 2 minutes. Later retries grow, capped at one hour by the 40th.
        Assert.Equal(TimeSpan.FromMinutes(2), ModelRetry.Delay(1));
        Assert.Equal(TimeSpan.FromHours(1), ModelRetry.Delay(40));
    }

    [Fact]
    public void TheCatalogFindsTheChosenModelOrACompleteFallback()
    {
        static string Sparse(string path, long bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var file = File.Create(path);
            file.SetLength(bytes);
            return path;
        }
        var models = Path.Combine(_directory, "models");
        // No choice and no files give no path.
        Assert.Null(ModelCatalog.UsablePath(null, models));

        var small = Sparse(Path.Combine(models, ModelCatalog.Small.FileName), ModelCatalog.Small.ExpectedBytes);
        // One byte short of the expected size counts as still downloading.
        Sparse(Path.Combine(models, ModelCatalog.Medium.FileName), ModelCatalog.Medium.ExpectedBytes - 1);
        Assert.Equal(small, ModelCatalog.UsablePath(ModelCatalog.Medium.FileName, models));   // still downloading: a complete one instead
        Assert.Equal(small, ModelCatalog.UsablePath("/moved/away/ggml-small.bin", models));   // a known model by its name here
        var own = Sparse(Path.Combine(_directory, "own", "mine.bin"), 10);
        Assert.Equal(own, ModelCatalog.UsablePath(own, models));                                // a file of one's own, by its path

        // Named matches by file name only, ignoring the folder and letter case.
        Assert.Same(ModelCatalog.Small, ModelCatalog.Named("/old/place/GGML-SMALL.bin"));
        // Find knows every catalog entry, while Named answers only with dictation models and gives
        // the default for anything else.
        Assert.Same(ModelCatalog.DefaultModel, ModelCatalog.Named(ModelCatalog.Vad.FileName)); // not a dictation choice
        Assert.Same(ModelCatalog.Vad, ModelCatalog.Find(ModelCatalog.Vad.FileName));
        Assert.Null(ModelCatalog.Find("mine.bin"));
    }
}
