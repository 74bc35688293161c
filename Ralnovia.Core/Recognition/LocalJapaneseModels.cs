/*
 * Describes, downloads, verifies and unpacks a Japanese speech model bundle made of several single
 * files and one zip archive of Vosk models. Files lists every artifact with its size and SHA-256.
 * InstallAsync fetches whatever fails verification and extracts the archive through a staging
 * folder, then writes a ".ready" marker. IsReady accepts the bundle only when that marker matches
 * BundleId, the unpacked Vosk folder passes OnlineReady, and every artifact has its expected size.
 * Identity builds a key from file timestamps that changes whenever a model file is rewritten.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Ralnovia.Core.Recognition;

/// <summary>
/// Group is a subfolder under the bundle directory; an empty Group places the file in the bundle
/// root.
/// </summary>
public sealed record LocalModelArtifact(string Group, ModelArtifact File);

/// <summary>
/// Japanese speech transcription bundle: local Reazon Transducer and Vosk streaming models plus Silero voice activity detection.
/// </summary>
public static class LocalJapaneseModels
{
    /// <summary>
    /// Written into ".ready" at the end of InstallAsync, so changing this value makes every
    /// existing install fail IsReady.
    /// </summary>
    public const string BundleId = "local-streaming-ja-v1";
    public const string VoskDirectory = "vosk-model-small-ja-0.22";
    /// <summary>
    /// Calls the delegate directly on the reporting thread; Progress&lt;T&gt; would instead post
    /// each report to a captured synchronization context.
    /// </summary>
    private sealed class DownloadProgress : IProgress<double> { private readonly Action<double> report; public DownloadProgress(Action<double> report) => this.report = report; public void Report(double value) => report(value); }
    private const string Reazon = "https://huggingface.co/reazon-research/reazonspeech-k2-v2/resolve/291488c8151be24d7da4bf7af26e533fad96e407/";

    public static bool IsReady(string directory)
    {
        try
        {
            // A missing marker or folder raises FileNotFoundException or
            // DirectoryNotFoundException, which are both IOExceptions, so the method returns
            // false.
            return File.ReadAllText(Path.Combine(directory, ".ready")) == BundleId
                && OnlineReady(Path.Combine(directory, VoskDirectory))
                && Files.All(a => { var fi = new FileInfo(Path.Combine(directory, a.Group, a.File.FileName)); return fi is not null && fi.Exists && fi.Length == a.File.ExpectedBytes; });
        }
        catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Missing files are not checked here; the key only changes when a path or a write time
    /// changes.
    /// </summary>
    public static string Identity(string directory) =>
        Path.GetFullPath(directory) + ":" + File.GetLastWriteTimeUtc(Path.Combine(directory, VoskDirectory, "am", "final.mdl")).Ticks + ":" +
        string.Join(":", Files.Select(a => File.GetLastWriteTimeUtc(Path.Combine(directory, a.Group, a.File.FileName)).Ticks));

    public static async Task InstallAsync(ModelDownloader downloader, string directory, IProgress<double>? progress, CancellationToken cancellation)
    {
        Directory.CreateDirectory(directory);
        // Progress is measured in bytes across the whole bundle, so large files weigh more than
        // small ones.
        var total = Files.Sum(f => f.File.ExpectedBytes);
        var done = 0L;
        foreach (var artifact in Files)
        {
            var target = Path.Combine(directory, artifact.Group);
            var file = Path.Combine(target, artifact.File.FileName);
            var before = done;
            // The && chain only hashes a file whose size already matches, so a file of the wrong
            // size is never read in full.
            var verified = File.Exists(file) && new FileInfo(file).Length == artifact.File.ExpectedBytes && await ModelDownloader.Sha256OfFileAsync(file, cancellation).ConfigureAwait(false) == artifact.File.Sha256;
            // Each callback value is scaled as the fraction of this file done. For example,
            // halfway through the encoder: (49704573 + 0.5 × 154670139) / 210720627 ≈ 0.603.
            if (!verified) await downloader.DownloadAsync(artifact.File, target, new DownloadProgress(f => progress?.Report((before + f * artifact.File.ExpectedBytes) / total)), cancellation).ConfigureAwait(false);
            done += artifact.File.ExpectedBytes; progress?.Report((double)done / total);
        }
        cancellation.ThrowIfCancellationRequested();
        // The archive is extracted again only when the unpacked folder lacks a matching
        // ".archive-sha256" marker or any listed file has the wrong size.
        if (!OnlineReady(Path.Combine(directory, VoskDirectory)))
        {
            var staging = CheckedChild(directory, ".unpack-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            // Files[0] must stay the Vosk zip, because extraction opens it by index.
            using (var archive = System.IO.Compression.ZipFile.OpenRead(Path.Combine(directory, Files[0].File.FileName)))
                foreach (var entry in archive.Entries)
                {
                    // Every entry path goes through CheckedChild, so an entry such as "../x"
                    // throws instead of being written outside staging.
                    cancellation.ThrowIfCancellationRequested(); var destination = CheckedChild(staging, entry.FullName);
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal)) Directory.CreateDirectory(destination);
                    else { Directory.CreateDirectory(Path.GetDirectoryName(destination)!); System.IO.Compression.ZipFileExtensions.ExtractToFile(entry, destination); }
                }
            var final = CheckedChild(directory, VoskDirectory);
            var previous = CheckedChild(directory, ".previous-" + Guid.NewGuid().ToString("N"));
            // The old folder is moved aside rather than deleted first, so the new folder can take
            // its name with a single move.
            if (Directory.Exists(final)) Directory.Move(final, previous);
            // Requires the archive to hold a top-level folder named VoskDirectory; otherwise this
            // move throws.
            Directory.Move(CheckedChild(staging, VoskDirectory), final);
            // The marker is written only after the move, so an install interrupted earlier leaves
            // no marker and is redone on the next run.
            File.WriteAllText(Path.Combine(final, ".archive-sha256"), VoskSha);
            // This delete is not recursive, so it succeeds only if the archive held nothing beyond
            // that top-level folder; the IOException for leftovers is ignored.
            try { Directory.Delete(staging); } catch (IOException) { }
            if (Directory.Exists(previous)) try { Directory.Delete(previous, true); } catch (IOException) { }
        }
        File.WriteAllText(Path.Combine(directory, ".ready"), BundleId);
        // Runs the same check that callers use, so a file damaged during install surfaces as an
        // exception here.
        if (!IsReady(directory)) throw new InvalidDataException("Local model bundle is incomplete");
    }

    private static bool OnlineReady(string directory) => File.Exists(Path.Combine(directory, ".archive-sha256")) && File.ReadAllText(Path.Combine(directory, ".archive-sha256")) == VoskSha &&
        OnlineFiles.All(a => { var fi = new FileInfo(Path.Combine(directory, a.Item1)); return fi is not null && fi.Exists && fi.Length == a.Item2; });
    private static string CheckedChild(string root, string relative)
    {
        // The trailing separator keeps root "/m" from matching a sibling such as "/m2".
        var full = Path.GetFullPath(Path.Combine(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, relative));
        if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) throw new InvalidDataException("Archive entry escapes the model directory");
        return full;
    }
    private const string VoskSha = "efa092d280153a77615e9e0c7d7283e93e600de3d19d3bec686c57ef19d52eac";
    /// <summary>
    /// Relative paths inside the unpacked Vosk folder, each paired with its exact byte size;
    /// online_cmvn.conf is expected to be empty.
    /// </summary>
    private static readonly (string, long)[] OnlineFiles = { ("am/final.mdl", 16061359), ("conf/mfcc.conf", 128), ("conf/model.conf", 289), ("graph/disambig_tid.int", 637), ("graph/Gr.fst", 30893295), ("graph/HCLr.fst", 37684266), ("graph/phones.txt", 2251), ("graph/words.txt", 4066944), ("graph/phones/word_boundary.int", 1761), ("ivector/final.dubm", 168048), ("ivector/final.ie", 9927287), ("ivector/final.mat", 44975), ("ivector/global_cmvn.stats", 1079), ("ivector/online_cmvn.conf", 0), ("ivector/splice.conf", 35) };
    public static IReadOnlyList<LocalModelArtifact> Files { get; } = new[] {
        new LocalModelArtifact("", new("vosk-model-small-ja-0.22.zip", "https://alphacephei.com/vosk/models/vosk-model-small-ja-0.22.zip", 49704573, VoskSha)),
        new("reazon", new("encoder-epoch-99-avg-1.int8.onnx", Reazon+"encoder-epoch-99-avg-1.int8.onnx", 154670139, "2c7bd08a8a99f9ddd0d9e458456577b1f6279214e51426f114f9eced44c54e1d")),
        new("reazon", new("decoder-epoch-99-avg-1.int8.onnx", Reazon+"decoder-epoch-99-avg-1.int8.onnx", 2959337, "8f0bff94d38797b03b762634ed03211a8e303d06cc4603cdd0cf4199d6eb1485")),
        new("reazon", new("joiner-epoch-99-avg-1.int8.onnx", Reazon+"joiner-epoch-99-avg-1.int8.onnx", 2696970, "49cc7ea1d3d35a40a27442db5e89996da64bf0e683a903dce76e99e57a12e4de")),
        new("reazon", new("tokens.txt", Reazon+"tokens.txt", 45754, "2c3ac659818a48a0c04010e0593bbc4d7c8a24a054340b01131499c05fd52def")),
        new("", new("silero_vad.onnx", "https://github.com/k2-fsa/sherpa-onnx/releases/download/asr-models/silero_vad.onnx", 643854, "9e2449e1087496d8d4caba907f23e0bd3f78d91fa552479bb9c23ac09cbb1fd6")) };
}
