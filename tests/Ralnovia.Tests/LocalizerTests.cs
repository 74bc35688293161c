using System.Text.Json;
using System.Text.RegularExpressions;
using Ralnovia.Core.Localization;

namespace Ralnovia.Tests;

public class LocalizerTests
{
    /// <summary>
    /// Catalogs are read from the source tree found by walking up to Ralnovia.slnx, not from the
    /// build output.
    /// </summary>
    private static readonly string Root = FindRoot();
    private static readonly string Catalogs = Path.Combine(Root, "Ralnovia.App", "Resources");

    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "Ralnovia.slnx"))) directory = directory.Parent!;
        return directory.FullName;
    }

    [Theory]
    [InlineData("system", "ja-JP", "設定", "1件のピンを外しますか？", "2件のピンを外しますか？")]
    [InlineData("system", "en-GB", "Settings", "Unpin 1 item?", "Unpin 2 items?")]
    [InlineData("en", "ja-JP", "Settings", "Unpin 1 item?", "Unpin 2 items?")]
    public void TheProgramSpeaksTheUsersLanguage(string setting, string uiCulture, string settings, string one, string two)
    {
        // "system" follows the UI culture (ja-JP gives ja, en-GB gives en), and an explicit "en"
        // overrides a Japanese UI.
        var localizer = new Localizer(Catalogs, Localizer.Resolve(setting, uiCulture));

        Assert.True(localizer.HasCatalogs);
        Assert.Equal(settings, localizer.L("common.settings"));
        // The count alone picks the singular or plural form.
        Assert.Equal(one, localizer.L("settings.pins.unpinMany.title", 1));
        Assert.Equal(two, localizer.L("settings.pins.unpinMany.title", 2));
    }

    [Fact]
    public void PluralFormsPickTheirCountAndKeepTheOtherArguments()
    {
        var english = new Localizer(Catalogs, "en");

        // The count is the second argument here and the first in unpinMany.body. The plural form
        // is chosen by the count wherever it sits, and the other arguments are still filled in.
        Assert.Equal("“A”, “B” and 1 other", english.L("settings.pins.nameMore", "“A”, “B”", 1));
        Assert.Equal("“A”, “B” and 3 others", english.L("settings.pins.nameMore", "“A”, “B”", 3));
        Assert.Equal("The pin “A” will be removed. The items stay in your clipboard history.",
            english.L("settings.pins.unpinMany.body", 1, "“A”"));
        Assert.Equal("2 named pins will be removed: “A”, “B”. The items stay in your clipboard history.",
            english.L("settings.pins.unpinMany.body", 2, "“A”, “B”"));
    }

    [Fact]
    public void EveryKeyTheCodeUsesIsInBothCatalogs()
    {
        var catalogs = new[] { "ja", "en" }.ToDictionary(language => language, language =>
            JsonDocument.Parse(File.ReadAllText(Path.Combine(Catalogs, language + ".json")))
                .RootElement.EnumerateObject().Select(entry => entry.Name).ToHashSet());
        // Source of the four projects, without obj and bin folders, so generated files do not add
        // keys.
        var source = string.Join("\n",
            new[] { "Ralnovia.App", "Ralnovia.Platform", "Ralnovia.LocalRecognition", "Ralnovia.Core" }
                .SelectMany(part => Directory.EnumerateFiles(Path.Combine(Root, part), "*.cs", SearchOption.AllDirectories))
                .Where(path => !path.Split(Path.DirectorySeparatorChar).Any(folder => folder is "obj" or "bin"))
                .Select(File.ReadAllText));

        // Every literal handed to L, and every other literal in a catalog namespace: flash keys,
        // RecognitionFailedException keys, title keys of presets, models and positions, ternaries.
        var namespaces = string.Join("|", catalogs["ja"].Select(key => key.Split('.')[0]).Distinct());
        // Two patterns: the literal passed to L, and any quoted string starting with a catalog
        // namespace. Literals ending in ".json" are file names and are dropped.
        var keys = Regex.Matches(source, @"\bL\(\s*""([^""]+)""")
            .Concat(Regex.Matches(source, @"""((?:" + namespaces + @")\.[A-Za-z0-9_.]+)"""))
            .Select(match => match.Groups[1].Value)
            .Where(key => !key.EndsWith(".json", StringComparison.Ordinal))
            .ToHashSet();

        // One key of each kind must be found, so a broken pattern cannot pass by finding nothing.
        Assert.Contains("windows.flash.localModelMissing", keys);
        Assert.Contains("dictation.settings.appearance.preview.preset.crisp", keys);
        Assert.Contains("windows.settings.key.unreadable", keys);
        foreach (var (language, catalog) in catalogs)
            Assert.Empty(keys.Where(key => !catalog.Contains(key)).Select(key => language + ": " + key));
    }

    [Fact]
    public void AnUnknownKeyFallsBackToTheOtherCatalogAndThenToItself()
    {
        var directory = Directory.CreateTempSubdirectory();
        try
        {
            File.WriteAllText(Path.Combine(directory.FullName, "ja.json"),
                """{ "only.ja": "%d件だけ", "both": "両方" }""");
            File.WriteAllText(Path.Combine(directory.FullName, "en.json"), """{ "both": "Both" }""");

            var english = new Localizer(directory.FullName, "en");
            Assert.Equal("Both", english.L("both"));
            // A key only in ja is served to English, with the count put in place of %d.
            Assert.Equal("3件だけ", english.L("only.ja", 3));
            // A key in neither catalog comes back as itself and its arguments are dropped.
            Assert.Equal("missing.key", english.L("missing.key", 3));

            // With no catalog folder, HasCatalogs is false and every key is returned as is.
            var empty = new Localizer(Path.Combine(directory.FullName, "absent"), "ja");
            Assert.False(empty.HasCatalogs);
            Assert.Equal("common.settings", empty.L("common.settings"));
        }
        finally { directory.Delete(true); }
    }
}
