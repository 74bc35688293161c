using System.Text.Json;

namespace Ralnovia.Core.Clipboard;

/// <summary>
/// Store-line classification for <see cref="HistoryStore"/>.
/// </summary>
public static class StoreMigration
{
    /// <summary>Marker for an unresolved preimage at migration — never auto-written.</summary>
    public const string UnresolvedPreimage = "demiru-clip/unresolved-at-migration\0";

    /// <summary>
    /// A schema row is a JSON object with a numeric tsms and a well-formed
    /// string cid. Distinguishes a current entry from a legacy row and from
    /// unrelated JSON sharing the file.
    /// </summary>
    public static bool IsSchemaRow(JsonElement row) =>
        row.ValueKind == JsonValueKind.Object
        && row.TryGetProperty("tsms", out var tsms) && tsms.ValueKind == JsonValueKind.Number
        && row.TryGetProperty("cid", out var cid) && cid.ValueKind == JsonValueKind.String
        && ContentId.IsCid(cid.GetString());
}
