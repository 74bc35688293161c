using System.Globalization;
using System.Text;

namespace Ralnovia.Core.Text;

/// <summary>
/// One unit of a dictionary entry means one visible character on screen — about to become one
/// spoken into the page — everywhere, not just in the middle of a field. A grapheme cluster is the
/// unit the user's eye sees: "テ" followed by combining handakuten is one position, never two.
/// <see cref="StringInfo"/> enumerates Unicode text elements under both the ICU renderer (where
/// grapheme clusters are ICU text elements) and the invariant one, so the count is the same
/// either way and needs no test-only carve-out.
/// </summary>
public static class Graphemes
{
    public static string[] Split(string text)
    {
        if (text.Length == 0)
        {
            return [];
        }
        // Capacity text.Length is an upper bound, because every text element holds at least one
        // char.
        var parts = new List<string>(text.Length);
        var elements = StringInfo.GetTextElementEnumerator(text);
        while (elements.MoveNext())
        {
            parts.Add((string)elements.Current);
        }
        return [.. parts];
    }

    /// <summary>
    /// Counts the same elements that Split returns, so Count(t) == Split(t).Length.
    /// </summary>
    public static int Count(string text) => new StringInfo(text).LengthInTextElements;

    public static string Prefix(string text, int count) => string.Concat(Split(text).Take(count));

    public static string DropFirst(string text, int count) => string.Concat(Split(text).Skip(count));

    /// <summary>NFC form. Used on the comparison side only, so the file keeps the bytes the user
    /// typed — a normalising form differs between macOS, Windows and Linux, which would rewrite
    /// files the other platforms read and make one transcript flicker between two spellings.</summary>
    public static string Canonical(string text)
    {
        try
        {
            return text.Normalize(NormalizationForm.FormC);
        }
        catch (ArgumentException)
        {
            // A lone surrogate has no NFC form. One bad byte in the file must not stop it loading.
            return text;
        }
    }

    /// <summary>
    /// Ordinal equality first skips normalising in the common case. Precomposed "é" and "e" +
    /// U+0301 compare equal only after NFC.
    /// </summary>
    public static bool SameCharacters(string a, string b) => a == b || Canonical(a) == Canonical(b);

    /// <summary>
    /// Throws on an empty string or a lone surrogate at index 0. Every Is* check below needs one
    /// non-empty, well-formed grapheme.
    /// </summary>
    public static Rune FirstRune(string grapheme) => Rune.GetRuneAt(grapheme, 0);

    /// <summary>True when the grapheme is a single scalar — what a tag character must be, and what
    /// the editor disables the add button over.</summary>
    public static bool IsSingleScalar(string grapheme) =>
        grapheme.Length == (FirstRune(grapheme).IsBmp ? 1 : 2);

    public static bool IsLetter(string grapheme) => Rune.IsLetter(FirstRune(grapheme));

    public static bool IsNumber(string grapheme) => Rune.IsNumber(FirstRune(grapheme));

    /// <summary>
    /// "\r\n" is false despite being ASCII chars, because it is one two-char grapheme.
    /// </summary>
    public static bool IsAscii(string grapheme) => grapheme.Length == 1 && grapheme[0] < 0x80;

    /// <summary>Vertical tab and form feed included: a tag read aloud must never put the cursor
    /// elsewhere than it is.</summary>
    public static bool IsNewline(string grapheme) => grapheme is
        "\r\n" or "\n" or "\v" or "\f" or "\r" or "\u0085" or "\u2028" or "\u2029";

    /// <summary>
    /// Unlike TrimHorizontal, this also strips line breaks.
    /// </summary>
    public static string TrimWhitespace(string text) => text.Trim();

    /// <summary>Trims horizontal whitespace from both ends, never a line break. A clip that is
    /// nothing but a newline is a real command, and working text must not come back as the
    /// empty string.</summary>
    public static string TrimHorizontal(string text)
    {
        // Text that is all horizontal space trims to "", while " \n " trims to "\n".
        int first = 0, last = text.Length;
        while (first < last && IsHorizontalSpace(text[first]))
        {
            first += 1;
        }
        while (last > first && IsHorizontalSpace(text[last - 1]))
        {
            last -= 1;
        }
        return text[first..last];
    }

    /// <summary>
    /// Excludes the same line-break chars that IsNewline names. A surrogate half is never
    /// whitespace, so pairs stay intact.
    /// </summary>
    private static bool IsHorizontalSpace(char c) =>
        c == '\t' || (char.IsWhiteSpace(c) && c is not ('\n' or '\r' or '\v' or '\f' or '\u0085' or '\u2028' or '\u2029'));
}
