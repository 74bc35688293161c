using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ralnovia.Core.Update;

/// <param name="QuietlyApplied">A store release already staged for the next launch, so the gap
/// between applying it and restarting into it is not checked and staged again.</param>
public sealed record UpdateState(
    DateTimeOffset? LastCheck, string? DismissedVersion, string? QuietlyApplied = null)
{
    /// <summary>No record at all: the first check comes in thirty seconds — not a day later.</summary>
    public static readonly UpdateState Empty = new(null, null);

    /// <summary>Version 1. A layout change is a new schema and not in place: a file that is not
    /// this one is ignored, so an old release reads a future file as nothing rather than
    /// misreading it.</summary>
    public const int Schema = 1;

    /// <summary>Nothing here is load-bearing. An update check that fails to work must never stop
    /// dictation, so a file that cannot be read is treated as no record at all.</summary>
    public static UpdateState Load(string path)
    {
        try
        {
            // A missing file, a root that is not an object, or a schema that is not exactly the
            // integer 1 all read as Empty.
            if (!File.Exists(path)
                || JsonNode.Parse(File.ReadAllText(path)) is not JsonObject root
                || root["schema"] is not JsonValue schema
                || !schema.TryGetValue(out int version)
                || version != Schema)
            {
                return Empty;
            }
            DateTimeOffset? lastCheck = null;
            // Unix milliseconds. A value that is not an integer is ignored and the other fields
            // are still read.
            if (root["lastCheckTsms"] is JsonValue tsms
                && tsms.TryGetValue(out long ms))
            {
                // Out-of-range milliseconds throw ArgumentOutOfRangeException, which the filter
                // below turns into Empty for the whole file.
                lastCheck = DateTimeOffset.FromUnixTimeMilliseconds(ms);
            }
            return new(
                lastCheck,
                ReadString(root, "dismissedVersion"),
                ReadString(root, "quietlyAppliedVersion"));
        }
        catch (Exception error)
            when (error is IOException or JsonException or UnauthorizedAccessException
                or ArgumentOutOfRangeException or InvalidOperationException)
        {
            // Exceptions outside the filter still propagate to the caller.
            return Empty;
        }
    }

    /// <summary>
    /// A value that is not a string reads as null.
    /// </summary>
    private static string? ReadString(JsonObject root, string key) =>
        root[key] is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    public void Save(string path)
    {
        // Null or empty fields are left out, so they load back as null.
        var root = new JsonObject { ["schema"] = Schema };
        if (LastCheck is { } lastCheck)
        {
            root["lastCheckTsms"] = lastCheck.ToUnixTimeMilliseconds();
        }
        if (!string.IsNullOrEmpty(DismissedVersion))
        {
            root["dismissedVersion"] = DismissedVersion;
        }
        if (!string.IsNullOrEmpty(QuietlyApplied))
        {
            root["quietlyAppliedVersion"] = QuietlyApplied;
        }
        // The path must have a directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temporary name, so two saves never write to the same temporary file.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        // UTF-8 without a byte-order mark, ending in a newline.
        File.WriteAllBytes(temp, new UTF8Encoding(false).GetBytes(root.ToJsonString() + "\n"));
        // The file is written in full under the temporary name before being moved over the real
        // path, so an interrupted write leaves the previous file in place.
        File.Move(temp, path, overwrite: true);
    }
}
