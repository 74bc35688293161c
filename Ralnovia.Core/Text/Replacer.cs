using System.Text;

namespace Ralnovia.Core.Text;

/// <summary>
/// Applies the dictionary's corrections to a transcript: every misheard spelling becomes the
/// correct one. Matching folds katakana to hiragana and ASCII capitals to lower case, so one rule
/// covers the spellings an engine alternates between; the longest misheard spelling wins where two
/// overlap, and a replacement is never matched again. A misheard spelling that starts or ends with
/// a Latin letter or digit matches whole words only, so "cat" does not rewrite "category".
/// </summary>
public sealed class Replacer
{
    public sealed record Rule(string Misheard, string Correct);

    private readonly List<(string Folded, Rule Rule)> _rules;

    public Replacer(IEnumerable<Rule> rules)
    {
        // Sorted longest first so the first match found is the longest. Empty misheard spellings
        // are dropped and would otherwise match everywhere.
        _rules = rules
            .Where(rule => rule.Misheard.Length > 0)
            .Select(rule => (Fold(rule.Misheard), rule))
            .OrderByDescending(pair => pair.Item1.Length)
            .ToList();
    }

    public string Apply(string text)
    {
        if (_rules.Count == 0 || text.Length == 0) return text;
        // Folding maps one char to one char, so an index into folded is the same index into text.
        var folded = Fold(text);
        var output = new StringBuilder(text.Length);
        var index = 0;
        while (index < text.Length)
        {
            var match = _rules.FirstOrDefault(pair => MatchesAt(folded, index, pair.Folded));
            if (match.Rule is null)
            {
                output.Append(text[index++]);
                continue;
            }
            output.Append(match.Rule.Correct);
            // Matching continues after the matched span, so replaced text is never matched again.
            index += match.Folded.Length;
        }
        return output.ToString();
    }

    /// <summary>Katakana to hiragana, one character for one, so kana variants of a word compare equal.</summary>
    public static string FoldKana(string text)
    {
        var chars = text.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            // Katakana ァ to ヶ and the marks ヽ and ヾ sit 0x60 above hiragana. ア (U+30A2) becomes あ
            // (U+3042).
            if (chars[i] is >= '\u30A1' and <= '\u30F6' or '\u30FD' or '\u30FE') chars[i] = (char)(chars[i] - 0x60);
        }
        return new string(chars);
    }

    private static string Fold(string text)
    {
        var chars = FoldKana(text).ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            // Only ASCII capitals are lowered; other scripts keep their case.
            if (chars[i] is >= 'A' and <= 'Z') chars[i] = (char)(chars[i] + 32);
        }
        return new string(chars);
    }

    private static bool MatchesAt(string folded, int index, string misheard)
    {
        if (index + misheard.Length > folded.Length
            || string.CompareOrdinal(folded, index, misheard, 0, misheard.Length) != 0)
        {
            return false;
        }
        var end = index + misheard.Length;
        // The boundary is checked only on a side where the misheard spelling has an ASCII letter
        // or digit. "cat" fails inside "category", while a kana edge matches anywhere.
        return !(IsWordCharacter(misheard[0]) && index > 0 && IsWordCharacter(folded[index - 1]))
            && !(IsWordCharacter(misheard[^1]) && end < folded.Length && IsWordCharacter(folded[end]));
    }

    private static bool IsWordCharacter(char c) => char.IsAsciiLetterOrDigit(c);
}
