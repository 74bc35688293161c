using System.Net;
using System.Security.Cryptography;
using Ralnovia.Core.Seams;

namespace Ralnovia.Core.Recognition;

public sealed record ModelArtifact(string FileName, string Url, long ExpectedBytes, string Sha256);

/// <summary>Downloads onboarding models with resume, sha256 verification and disk-space checks.</summary>
[UnverifiedOnWindows("R1")]
public sealed class ModelDownloader(HttpClient http)
{
    public Task DownloadAsync(WhisperModel model, string directory, IProgress<double>? progress, CancellationToken cancellation) =>
        DownloadAsync(new ModelArtifact(model.FileName, model.Url, model.ExpectedBytes, model.Sha256), directory, progress, cancellation);

    public async Task DownloadAsync(ModelArtifact model, string directory, IProgress<double>? progress, CancellationToken cancellation)
    {
        // The file name is the name of the file on disk inside the given folder;
        // a slash or a drive letter there would refer to a place outside that folder.
        var name = model.FileName;
        if (name.Length == 0 || name == "." || name == ".." || name.IndexOfAny(['/', '\\', ':', '\0']) >= 0)
            throw new ArgumentException("Model artifacts must have a plain file name", nameof(model));
        Directory.CreateDirectory(directory);
        var final = Path.Combine(directory, model.FileName);
        // Bytes land in `.partial`, and the final name appears only after the hash matches.
        var partial = final + ".partial";
        // The length of the partial file is the resume point.
        var have = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        if (have >= model.ExpectedBytes)
        {
            // An earlier run wrote every byte but stopped before the check below: a range from
            // the end would be refused, so check it now, and start over if it is not the model.
            if (string.Equals(await Sha256OfFileAsync(partial, cancellation).ConfigureAwait(false), model.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Move(partial, final, overwrite: true);
                return;
            }
            // Restarting from zero makes the Create mode below truncate the partial file.
            have = 0;
        }

        // Only the missing bytes need space. A 100 MB model with 60 MB on disk needs 40 MB free.
        var root = Path.GetPathRoot(Path.GetFullPath(directory))!;
        var free = new DriveInfo(root).AvailableFreeSpace;
        if (free < model.ExpectedBytes - have)
            throw new IOException("Not enough disk space for " + model.FileName);

        using var request = new HttpRequestMessage(HttpMethod.Get, model.Url);
        if (have > 0)
            request.Headers.Range = new(have, null);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
        // A 200 reply carries the whole file, so the partial is truncated instead of appended
        // twice.
        if (have > 0 && response.StatusCode != HttpStatusCode.PartialContent)
        {
            // Server ignored the range. Start over.
            have = 0;
        }
        // A refused range, such as 416, throws here and keeps the partial file.
        response.EnsureSuccessStatusCode();

        var mode = have > 0 ? FileMode.Append : FileMode.Create;
        await using (var output = new FileStream(partial, mode, FileAccess.Write, FileShare.None, 1 << 20, useAsync: true))
        await using (var input = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false))
        {
            var buffer = new byte[1 << 20];
            var done = have;
            while (true)
            {
                var read = await input.ReadAsync(buffer, cancellation).ConfigureAwait(false);
                if (read == 0) break;
                await output.WriteAsync(buffer.AsMemory(0, read), cancellation).ConfigureAwait(false);
                done += read;
                // The fraction is of the expected size and counts bytes already on disk.
                progress?.Report((double)done / model.ExpectedBytes);
            }
        }

        // The hash covers the whole file, including any resumed part.
        var hash = await Sha256OfFileAsync(partial, cancellation).ConfigureAwait(false);
        if (!string.Equals(hash, model.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // On a mismatch the partial is discarded so the next attempt starts fresh.
            File.Delete(partial);
            throw new InvalidDataException("Hash mismatch for " + model.FileName);
        }
        File.Move(partial, final, overwrite: true);
    }

    public static async Task<string> Sha256OfFileAsync(string path, CancellationToken cancellation)
    {
        using var sha = SHA256.Create();
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true);
        var bytes = await sha.ComputeHashAsync(stream, cancellation).ConfigureAwait(false);
        // The result is lowercase hex, and comparisons in this class ignore case.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
