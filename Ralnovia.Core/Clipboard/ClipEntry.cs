using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Linq;
using System.IO;

namespace Ralnovia.Core.Clipboard;

/// <summary>
/// One file of a file entry: its name, size, content digest and path.
/// </summary>
public sealed class FileElement
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("bytes")] public long? Bytes { get; set; }
    [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
    [JsonPropertyName("path")] public string? Path { get; set; }
}

/// <summary>
/// The user's name and position for a pinned entry.
/// </summary>
public sealed class PinInfo
{
    /// <summary>
    /// No default here, so a pin read from JSON without a display name holds null; Haystack drops
    /// that null.
    /// </summary>
    [JsonPropertyName("displayName")] public string DisplayName { get; set; }
    [JsonPropertyName("order")] public int Order { get; set; }
    [JsonPropertyName("key")] public string? Key { get; set; }
    [JsonPropertyName("rev")] public long? Rev { get; set; }
    [JsonPropertyName("by")] public string? By { get; set; }
    [JsonPropertyName("pos")] public string? Pos { get; set; }
}

/// <summary>
/// One entry of the clipboard history.
/// </summary>
public sealed class ClipEntry
{
    /// <summary>
    /// Bundle identifier that marks entries produced by dictation.
    /// </summary>
    public const string DictationBundleId = "jp.ralnovia.app";

    /// <summary>
    /// Bundle identifier of the application's own window.
    /// </summary>
    public const string OwnWindowBundleId = "jp.ralnovia.app.window";

    /// <summary>
    /// A fresh lowercase GUID for each new entry; a deserialized entry keeps the uid from its JSON
    /// when one is present.
    /// </summary>
    [JsonPropertyName("uid")] public string Uid { get; set; } = System.Guid.NewGuid().ToString().ToLowerInvariant();
    [JsonPropertyName("tsms")] public long Tsms { get; set; }
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("cid")] public string Cid { get; set; } = "";
    [JsonPropertyName("owner")] public string Owner { get; set; } = "";
    [JsonPropertyName("text")] public string? Text { get; set; }
    [JsonPropertyName("size")] public long? Size { get; set; }
    [JsonPropertyName("files")] public List<FileElement>? Files { get; set; }
    [JsonPropertyName("types")] public List<string>? Types { get; set; }
    [JsonPropertyName("width")] public int? Width { get; set; }
    [JsonPropertyName("height")] public int? Height { get; set; }
    [JsonPropertyName("ocrText")] public string? OcrText { get; set; }
    [JsonPropertyName("pin")] public PinInfo? Pin { get; set; }
    [JsonPropertyName("app")] public string? App { get; set; }
    [JsonPropertyName("bundleId")] public string? BundleId { get; set; }
    [JsonPropertyName("firstTsms")] public long? FirstTsms { get; set; }
    [JsonPropertyName("copyCount")] public int? CopyCount { get; set; }
    [JsonPropertyName("ephemeral")] public bool? Ephemeral { get; set; }
    [JsonPropertyName("audio")] public string? Audio { get; set; }
    [JsonPropertyName("audioSeconds")] public double? AudioSeconds { get; set; }

    [JsonIgnore] public bool IsPinned => Pin != null;

    /// <summary>
    /// Exact ordinal match, so entries from the own window, whose bundle id only starts with this
    /// one, are not dictation.
    /// </summary>
    [JsonIgnore] public bool IsDictation => BundleId == DictationBundleId;

    /// <summary>What a search looks at: the pin name, plus the filenames and
    /// paths of a file entry, the image label and OCR text of an image, or
    /// the text otherwise.</summary>
    public string Haystack(string? imageLabel = null)
    {
        var parts = new List<string?> { Pin?.DisplayName };
        if (Kind == "file")
        {
            // A file entry with null Files is searched as if it had no files.
            var files = Files ?? new List<FileElement>();
            parts.AddRange(files.Select(f => f.Name));
            var paths = files.Where(f => f.Path != null).Select(f => f.Path!).ToList();
            parts.AddRange(paths);
            parts.AddRange(paths.Skip(1).Select(p => Path.GetFileName(p)!));
        }
        else if (Kind == "image")
        {
            parts.Add(imageLabel);
            parts.Add(OcrText);
        }
        else
        {
            parts.Add(Text);
        }
        // Nulls are dropped, so a missing pin name, label or text leaves no blank line: pin
        // "Notes" and text "hi" give "Notes\nhi".
        return string.Join("\n", parts.Where(p => p != null));
    }

    /// <summary>Construct a text entry, computing its content identity.</summary>
    public static ClipEntry MakeText(string text, string owner, long tsms,
        string? app, string? bundleId)
    {
        return new ClipEntry
        {
            Kind = "text",
            Tsms = tsms,
            Cid = ContentId.Text(text),
            Owner = owner,
            Text = text,
            Size = new System.Text.UTF8Encoding(false).GetByteCount(text),
            App = app,
            BundleId = bundleId,
        };
    }
}
