namespace Ralnovia.Core.Text;

public static class WrappingQuote
{
    // Corner brackets and curly quotes pair only with themselves; ONLY the
    // straight ASCII quote is symmetric.
    private static readonly (string Open, string Close)[] Pairs =
    {
        ("「", "」"), ("『", "』"), ("“", "”"), ("\"", "\""),
    };

    private static readonly System.Collections.Generic.HashSet<string> TrailingStops =
        new(new[] { "。", "．", ".", "！", "!", "？", "?" }, StringComparer.Ordinal);

    /// <summary>If the whole utterance is one wrapping quote pair, optionally
    /// followed by a sentence stop, returns the bare content with that stop;
    /// otherwise null.</summary>
    public static string? Unwrapped(string text)
    {
        var units = Graphemes.Split(Graphemes.TrimWhitespace(text));
        var end = units.Length;
        var trailing = "";
        // Only one stop is set aside. With "!!" the first "!" becomes the candidate close and
        // matches no pair.
        if (end > 0 && TrailingStops.Contains(units[end - 1]))
        {
            trailing = units[end - 1];
            end--;
        }
        // An opening mark, a closing mark and at least one unit of content are needed.
        if (end < 3) return null;
        var open = units[0];
        var close = units[end - 1];
        string? pairClose = null;
        foreach (var (pairOpen, candidateClose) in Pairs)
        {
            if (pairOpen != open || candidateClose != close) continue;
            pairClose = candidateClose;
            break;
        }
        if (pairClose == null) return null;
        var content = new System.Text.StringBuilder();
        for (var index = 1; index < end - 1; index++)
        {
            // An inner closing mark means the text holds more than one quoted span, as in 「a」「b」,
            // so it is not a single wrapping pair.
            if (units[index] == pairClose) return null;
            content.Append(units[index]);
        }
        var inner = Graphemes.TrimWhitespace(content.ToString());
        // Whitespace-only content counts as empty, so Stripped keeps the original text.
        return inner.Length == 0 ? null : inner + trailing;
    }

    public static string Stripped(string text) => Unwrapped(text) ?? text;
}
