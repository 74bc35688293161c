namespace Ralnovia.Core.Localization;

/// <summary>The CLDR plural category of a count, for the languages whose catalogs ship.</summary>
public static class PluralRules
{
    /// <summary>Japanese has no plural forms; English (and any other language) says "one" for exactly one.</summary>
    public static string Category(string language, long count) => language switch
    {
        "ja" => "other",
        _ => count == 1 ? "one" : "other",
    };
}
