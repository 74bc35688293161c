using System.Security.Cryptography;
using System.Text;

namespace Ralnovia.Core.Clipboard;

/// <summary>
/// The text-clip persistence rule: a note over 100 KiB is stored faithfully as
/// a <c>kind:"file"</c> spill entry with a 1-element <c>Files</c> list and its
/// byte size, its cid the data identity of the bytes; at or under it the text
/// stays inline.
/// </summary>
public static class TextCapture
{
    /// <summary>Over 100 KiB spills.</summary>
    public const int SpillBytes = 102_400;  // 100 KiB

    public static ClipEntry? MakeEntry(string text, string owner, long tsms, string? app,
                                       string? bundleId, string blobsDirectory, Action<string>? afterWrite)
    {
        if (text.Length == 0) return null;   // "" is never a clip
        var bytes = new UTF8Encoding(false).GetBytes(text);
        // The limit counts UTF-8 bytes, not chars. 102,400 bytes stays inline and 102,401 spills,
        // so 40,000 three-byte CJK characters (120,000 bytes) spill.
        if (bytes.Length <= SpillBytes)
            return ClipEntry.MakeText(text, owner, tsms, app, bundleId);

        // The cid is the data identity of the content and the blob file name
        // follows it (text-<shortid>.txt), so identical bytes always name the
        // same file.
        var cid = ContentId.Data("file", bytes);
        var fileName = $"text-{ContentId.ShortId(cid)}.txt";
        var path = Path.Combine(blobsDirectory, fileName);
        // Creating a directory that already exists does nothing.
        Directory.CreateDirectory(blobsDirectory);
        // Existing files are overwritten, so recapturing identical text rewrites the same file.
        File.WriteAllBytes(path, bytes);
        // The hook receives the path only after the plain bytes are on disk.
        afterWrite?.Invoke(path);   // encrypt after write
        return new ClipEntry
        {
            Kind = "file",
            Tsms = tsms,
            Cid = cid,
            Owner = owner,
            Size = bytes.LongLength,
            Files = new()
            {
                // The whole note rides as one element.
                new()
                {
                    // The name is derived from the cid, so it is the same for the same bytes.
                    Name = fileName,
                    Bytes = bytes.LongLength,
                    Sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                    Path = path,
                },
            },
            App = app,
            BundleId = bundleId,
        };
    }
}
