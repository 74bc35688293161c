using System.Text.Json;

namespace Ralnovia.Core.Localization;

/// <summary>
/// The user-facing text for a key, from one JSON catalog per language
/// (<c>ja.json</c>, <c>en.json</c>) in the catalogs directory. A catalog maps each
/// key to its format string, or to <c>{ "format": …, "variables": { name: { category: form } } }</c>
/// for <c>%#@name@</c> plural forms. A key the chosen language lacks is taken from the
/// other catalog, and a key neither has shows as itself.
/// </summary>
public sealed class Localizer
{
    /// <summary>
    /// The order is significant: the chosen language comes first and the fallback second, and L
    /// searches them in that order.
    /// </summary>
    private readonly List<(string Language, Dictionary<string, Entry> Entries)> _catalogs = [];

    public Localizer(string catalogsDirectory, string culture)
    {
        // The fallback is ja for en and en for every other culture, including ja itself.
        foreach (var language in new[] { culture, culture == "en" ? "ja" : "en" })
        {
            var path = Path.Combine(catalogsDirectory, language + ".json");
            // A missing catalog file is skipped. With none at all, HasCatalogs is false and L
            // returns every key unchanged.
            if (File.Exists(path)) _catalogs.Add((language, Read(path)));
        }
    }

    public bool HasCatalogs => _catalogs.Count > 0;

    public string L(string key, params object?[] args)
    {
        // The catalog's own language drives plural choice and grouping, so they match the text
        // actually shown rather than the requested culture.
        foreach (var (language, entries) in _catalogs)
            if (entries.TryGetValue(key, out var entry))
                return FormatString.Format(entry.Format, args, language, entry.Variables);
        return key;
    }

    /// <summary>The catalog language: an explicit <c>ja</c> or <c>en</c> setting, otherwise
    /// (<c>system</c>) Japanese for a Japanese UI culture and English for any other.</summary>
    public static string Resolve(string languageSetting, string uiCultureName) =>
        languageSetting is "ja" or "en" ? languageSetting
        : uiCultureName.StartsWith("ja", StringComparison.OrdinalIgnoreCase) ? "ja" : "en";

    private sealed record Entry(string Format, Dictionary<string, Dictionary<string, string>>? Variables);

    private static Dictionary<string, Entry> Read(string path)
    {
        using var document = JsonDocument.Parse(File.ReadAllBytes(path));
        var entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        foreach (var property in document.RootElement.EnumerateObject())
        {
            // An object value must have both `format` and `variables`, or GetProperty throws. A
            // key repeated in the file keeps its last value.
            entries[property.Name] = property.Value.ValueKind == JsonValueKind.String
                ? new Entry(property.Value.GetString()!, null)
                : new Entry(property.Value.GetProperty("format").GetString()!,
                    property.Value.GetProperty("variables").Deserialize<Dictionary<string, Dictionary<string, string>>>());
        }
        return entries;
    }
}
