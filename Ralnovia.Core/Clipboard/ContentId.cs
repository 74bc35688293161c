using System;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Ralnovia.Core.Clipboard;

/// <summary>
/// Computes <c>sha256:&lt;64 hex&gt;</c> over each element kind's canonical
/// bytes, prefixed with the kind name so the kinds cannot collide with one
/// another.
/// <para>
/// Files are hashed in chunks, so a large file is never loaded whole.
/// </para>
/// </summary>
public static class ContentId
{
    public const string Prefix = "sha256:";
    public const string KindText = "text";
    public const string KindFile = "file";
    public const string KindImage = "image";

    /// <summary>
    /// 1 MiB buffer, so memory stays fixed whatever the file size.
    /// </summary>
    private const int ChunkSize = 1 << 20;
    private const int ShortIdLength = 16;

    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    private static string Hex(byte[] bytes)
    {
        // IsCid accepts only lowercase hex, so this lowering is required.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>The kind name followed by a zero byte, so it cannot be
    /// mistaken for content.</summary>
    private static byte[] PreimagePrefix(string kind)
    {
        var head = Utf8.GetBytes(kind);
        // The new array is zeroed, so its last byte is the zero separator: "text" gives 5 bytes.
        var prefix = new byte[head.Length + 1];
        Buffer.BlockCopy(head, 0, prefix, 0, head.Length);
        return prefix;
    }

    /// <summary>
    /// One-shot identity of a complete canonical byte sequence: the kind-name
    /// preimage prefix followed by the canonical bytes, over one digest.
    /// </summary>
    public static string Of(string kind, ReadOnlySpan<byte> canonicalBytes)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(PreimagePrefix(kind));
        hash.AppendData(canonicalBytes);
        return Prefix + Hex(hash.GetHashAndReset());
    }

    /// <summary>The identity of a text element: canonical UTF-8, no BOM.</summary>
    public static string Text(string text) => Of(KindText, Utf8.GetBytes(text));

    /// <summary>The identity of an inline-payload element: the raw bytes.</summary>
    public static string Data(string kind, byte[] payload) => Of(kind, payload);

    /// <summary>
    /// A file element's canonical bytes are the per-element digests joined
    /// by newlines, in element order. An empty list has no cid.
    /// </summary>
    public static string? Files(IReadOnlyList<string> digests)
    {
        if (digests.Count == 0) return null;
        // Joined with no trailing newline, so digests a and b give "a\nb"; reordering the files
        // changes the cid.
        return Of(KindFile, Utf8.GetBytes(string.Join('\n', digests)));
    }

    /// <summary>
    /// The identity of an image element: its representations keyed by type,
    /// ordered by the key's UTF-8 bytes, each hashed as key, length and data.
    /// </summary>
    public static string Image(IEnumerable<KeyValuePair<string, byte[]>> representations)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(PreimagePrefix(KindImage));
        // Sorting by key bytes makes the cid independent of the order the representations arrive
        // in.
        foreach (var (keyBytes, type, data) in representations
            .Select(r => (KeyBytes: Utf8.GetBytes(r.Key), r.Key, r.Value))
            .OrderBy(r => r.KeyBytes, Utf8ByteOrder.Instance))
        {
            hash.AppendData(keyBytes);
            // Key, newline, length, newline, then data fix each item's boundaries: a 5-byte
            // payload adds "\n5\n". Invariant culture keeps the digits locale-free.
            hash.AppendData(Utf8.GetBytes("\n" + data.Length.ToString(CultureInfo.InvariantCulture) + "\n"));
            hash.AppendData(data);
        }
        return Prefix + Hex(hash.GetHashAndReset());
    }

    /// <summary>
    /// Orders byte arrays lexicographically by unsigned byte value, shorter
    /// arrays first on a common prefix.
    /// </summary>
    private sealed class Utf8ByteOrder : IComparer<byte[]>
    {
        public static readonly Utf8ByteOrder Instance = new();

        public int Compare(byte[]? x, byte[]? y)
        {
            x ??= []; y ??= [];
            for (var i = 0; i < Math.Min(x.Length, y.Length); i++)
            {
                // Bytes compare unsigned, so UTF-8 bytes of non-ASCII keys sort after ASCII.
                if (x[i] != y[i]) return x[i].CompareTo(y[i]);
            }
            return x.Length.CompareTo(y.Length);
        }
    }

    /// <summary>
    /// One streaming pass over a file, never holding more than a chunk: both
    /// the per-element digest and the element's contribution (the kind-name
    /// preimage prefix followed by the file's bytes) come out of that single
    /// pass. Returns null when the file cannot be read.
    /// </summary>
    public static (string ElementDigest, string ElementContribution, long Bytes)? ScanFile(string path)
    {
        try
        {
            // Other processes may write or delete the file meanwhile; the result covers the bytes
            // actually read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var element = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using var contribution = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // This equals Of(KindFile, fileBytes), computed without holding the whole file.
            contribution.AppendData(PreimagePrefix(KindFile));
            var buffer = new byte[ChunkSize];
            long total = 0;
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                element.AppendData(buffer, 0, read);
                contribution.AppendData(buffer, 0, read);
                total += read;
            }
            // The element digest is bare hex with no prefix; these are what Files joins.
            return (Hex(element.GetHashAndReset()), Prefix + Hex(contribution.GetHashAndReset()), total);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Whether <paramref name="value"/> is a cid at all: the prefix
    /// followed by exactly 64 lowercase hex characters.</summary>
    public static bool IsCid(string? value)
    {
        if (value is null || !value.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        if (value.Length != Prefix.Length + 64) return false;
        for (var i = Prefix.Length; i < value.Length; i++)
        {
            var c = value[i];
            if (c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))) return false;
        }
        return true;
    }

    /// <summary>The first 16 hex characters of the cid.</summary>
    public static string ShortId(string cid)
    {
        // A value without the prefix is cut as bare hex; one of 16 or fewer characters comes back
        // whole.
        var hex = cid.StartsWith(Prefix, StringComparison.Ordinal) ? cid[Prefix.Length..] : cid;
        return hex.Length > ShortIdLength ? hex[..ShortIdLength] : hex;
    }
}
