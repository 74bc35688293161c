using Ralnovia.Core.Localization;

namespace Ralnovia.Tests;

public class FormatStringTests
{
    private static readonly Dictionary<string, Dictionary<string, string>> Items = new()
    {
        ["items"] = new() { ["one"] = "%d item", ["other"] = "%d items" },
        ["clips"] = new() { ["zero"] = "no clips", ["one"] = "one clip", ["other"] = "%d clips" },
        ["pair"] = new() { ["one"] = "%2$d file in %1$@", ["other"] = "%2$d files in %1$@" },
    };

    private static string F(string format, string language, params object?[] arguments) =>
        FormatString.Format(format, arguments, language, Items);

    [Theory]
    [InlineData("en", 1, "Ann kept 1 item")]
    [InlineData("en", 2, "Ann kept 2 items")]
    [InlineData("en", 12345, "Ann kept 12,345 items")]
    [InlineData("ja", 1, "Ann kept 1 items")]          // Japanese has only "other"
    [InlineData("pl", 1234, "Ann kept 1234 items")]    // four digits stay ungrouped
    [InlineData("pl", 12345, "Ann kept 12\u00A0345 items")]
    public void PluralFormFollowsTheCountAndLanguage(string language, long count, string expected) =>
        Assert.Equal(expected, F("%@ kept %#@items@", language, "Ann", count));

    [Fact]
    public void ConversionsPositionsAndPluralEdges()
    {
        Assert.Equal("b a 100% %x", F("%2$@ %1$@ 100%% %x", "en", "a", "b"));
        Assert.Equal("50% %#@items", F("50% %#@items", "en", 1));             // unfinished: copied as written
        Assert.Equal("7 / 2 items", F("%ld / %#@items@", "en", 7, 2));        // the variant sees its own count
        Assert.Equal("x 1 item", F("%@ %2$#@items@", "en", "x", 1));
        Assert.Equal("x 0 items", F("%@ %#@items@", "en", "x"));             // a missing count is zero
        Assert.Equal("box: 2 files in box", F("%@: %#@pair@", "en", "box", 2)); // "$" keeps every argument
        Assert.Equal("no clips, one clip, 0 items", F("%#@clips@, %#@clips@, %#@items@", "en", 0, 1, 0));
        Assert.Equal("[]", F("[%#@nope@]", "en", 1));
    }
}
