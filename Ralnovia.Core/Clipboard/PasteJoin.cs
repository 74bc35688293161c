namespace Ralnovia.Core.Clipboard;

/// <summary>
/// Multi-selection paste. Pure: callers pass entries already in paste order.
/// </summary>
public static class PasteJoin
{
    public static string? Join(IReadOnlyList<ClipEntry> entries, string separator)
    {
        // Fewer than two entries, or any non-text or null-text entry, means no joined paste.
        if (entries.Count < 2 || entries.Any(e => e.Kind != "text" || e.Text is null))
            return null;
        var joined = string.Join(separator, entries.Select(e => e.Text!));
        // Empty texts joined by an empty separator give "", which is reported as null.
        return joined.Length == 0 ? null : joined;
    }
}
