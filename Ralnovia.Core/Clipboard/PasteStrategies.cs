namespace Ralnovia.Core.Clipboard;

/// <summary>
/// The paste strategies and the exe → strategy table. Entries are the bare
/// executable name.
/// </summary>
public static class PasteStrategies
{
    // putty's Ctrl+V is paste-literal-character, so it gets Shift+Insert.
    private static readonly Dictionary<string, PasteStrategy> BuiltIn = new(StringComparer.OrdinalIgnoreCase)
    {
        ["putty.exe"] = PasteStrategy.ShiftInsert,
    };

    public static PasteStrategy Resolve(string? executable, IReadOnlyDictionary<string, string> overrides)
    {
        if (executable is not null)
        {
            foreach (var pair in overrides)
            {
                // Override keys match case-insensitively, the same as the built-in table.
                if (!string.Equals(pair.Key, executable, StringComparison.OrdinalIgnoreCase))
                    continue;
                var parsed = ParseName(pair.Value);
                // The break also skips later override pairs whose keys differ only in case.
                if (parsed is null) break;   // unknown override falls back to the built-in table
                return parsed.Value;
            }
            return BuiltIn.TryGetValue(executable, out var strategy) ? strategy : PasteStrategy.Normal;
        }
        // A null executable is always Normal, and overrides are ignored.
        return PasteStrategy.Normal;
    }

    /// <summary>
    /// Names match case-sensitively, so "ShiftInsert" parses to null.
    /// </summary>
    private static PasteStrategy? ParseName(string name) => name switch
    {
        "normal" => PasteStrategy.Normal,
        "shiftInsert" => PasteStrategy.ShiftInsert,
        "unicode" => PasteStrategy.Unicode,
        "copyOnly" => PasteStrategy.CopyOnly,
        _ => null,
    };
}
