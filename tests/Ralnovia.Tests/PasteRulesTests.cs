/*
 * Checks clipboard rules through static helpers: search folding over a clip entry's haystack,
 * choosing a paste strategy for a process name from settings overrides or a built-in table,
 * line-ending conversion, and recognizing a stored row. Only the strategy test goes through a
 * settings file on disk.
 */
using System.Text.Json;
using Ralnovia.Core.Clipboard;
using Ralnovia.Core.Settings;

namespace Ralnovia.Tests;

public class PasteRulesTests
{
    // The popup matches each row's haystack against the search box.
    [Theory]
    [InlineData("Crème Brûlée recipe", "creme BRULEE", true)]
    [InlineData("Crème Brûlée recipe", "creme tart", false)]
    [InlineData("Straße 5", "STRASSE", true)]
    [InlineData("ΛΟΓΟΣ", "λόγος", true)]
    [InlineData("ﬁle.txt", "file", true)]
    [InlineData("がっこう", "かっこう", false)]
    [InlineData("café", "\u0301e", false)]
    [InlineData("anything", " \t ", true)]
    public void SearchFoldsCaseAndAccentsButKeepsKanaVoicing(string text, string query, bool found)
    {
        var entry = ClipEntry.MakeText(text, "owner-1", 1, null, null);
        // The data show that case and compatibility forms fold (ß matches SS, the fi ligature
        // matches fi) and accents drop. Voiced kana stay distinct, a lone combining mark matches
        // nothing, and a whitespace-only query matches everything.
        Assert.Equal(found, SearchFold.Matches(entry.Haystack(null), query));
    }

    [Fact]
    public void TheStrategyComesFromAKnownOverrideThenTheBuiltInTable()
    {
        using var root = new TempRoot();
        File.WriteAllText(root.Paths.Settings, """
            { "schemaVersion": 1,
              "pasteStrategies": { "PuTTY.exe": "bogus", "Kitty.exe": "copyOnly" } }
            """);
        var store = new SettingsStore(root.Paths.Settings);
        store.Load();
        var overrides = new AppSettings(store).PasteStrategyOverrides;

        // The lookups are lowercase while the file keys are capitalized, so process names match
        // without regard to case.
        Assert.Equal(PasteStrategy.CopyOnly, PasteStrategies.Resolve("kitty.exe", overrides));
        Assert.Equal(PasteStrategy.ShiftInsert, PasteStrategies.Resolve("putty.exe", overrides));   // unknown name: the table
        Assert.Equal(PasteStrategy.Normal, PasteStrategies.Resolve("code.exe", overrides));
        // A null process name falls through to Normal.
        Assert.Equal(PasteStrategy.Normal, PasteStrategies.Resolve(null, overrides));
    }

    [Fact]
    public void ClipboardTextIsStoredWithLfAndPastedWithCrLf()
    {
        // CRLF becomes LF, and a lone CR is kept.
        Assert.Equal("a\nb\rc\n", LineEndings.ToStore("a\r\nb\rc\r\n"));
        Assert.Equal("a\r\nb\r\n", LineEndings.ToClipboard("a\r\nb\n"));   // never \r\r\n
    }

    [Fact]
    public void OnlyARowWithATimeAndAWellFormedCidIsASchemaRow()
    {
        // A text id must differ from a file id over the same bytes, so the kind is part of the id.
        var cid = ContentId.Text("x");
        bool Row(string json) => StoreMigration.IsSchemaRow(JsonDocument.Parse(json).RootElement);

        Assert.True(ContentId.IsCid(cid) && cid != ContentId.Data(ContentId.KindFile, "x"u8.ToArray()));
        Assert.True(Row($"{{\"tsms\":1,\"cid\":\"{cid}\"}}"));
        // A row is refused when the cid changes case outside its sha256 prefix or loses a
        // character, when tsms is a string, or when the root is not an object.
        Assert.False(Row($"{{\"tsms\":1,\"cid\":\"{cid.ToUpperInvariant().Replace("SHA256", "sha256")}\"}}"));
        Assert.False(Row($"{{\"tsms\":1,\"cid\":\"{cid[..^1]}\"}}"));
        Assert.False(Row($"{{\"tsms\":\"1\",\"cid\":\"{cid}\"}}"));
        Assert.False(Row($"[\"{cid}\"]"));
    }
}
