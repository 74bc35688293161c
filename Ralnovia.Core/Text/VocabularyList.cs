using System.Text;

namespace Ralnovia.Core.Text;

public static class VocabularyList
{
    /// <summary>Whisper's initial prompt is bounded both by term count and by
    /// characters, which stand in for its token budget.</summary>
    public const int WhisperPromptTermLimit = 60;

    public const int WhisperPromptCharacterLimit = 400;

    /// <summary>
    /// Splits on '、', ',' and line breaks, then trims each piece. Empty pieces and pieces starting
    /// with '#' are dropped. Duplicates by canonical form are dropped, keeping the first spelling
    /// and the user's order.
    /// </summary>
    public static IReadOnlyList<string> Terms(string text)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<string>();
        var piece = new StringBuilder();
        void Flush()
        {
            var value = Graphemes.TrimWhitespace(piece.ToString());
            piece.Clear();
            if (value.Length > 0 && !value.StartsWith('#') && seen.Add(Graphemes.Canonical(value)))
                result.Add(value);
        }

        foreach (var unit in Graphemes.Split(text))
        {
            if (unit == "、" || unit == "," || Graphemes.IsNewline(unit))
                Flush();
            else piece.Append(unit);
        }

        Flush();
        return result;
    }

    /// <summary>Whisper initial_prompt: the leading terms first, then as much of
    /// the vocabulary as fits, kept as a prefix in user order.</summary>
    public static string WhisperPrompt(string text, IReadOnlyList<string>? leading = null)
    {
        var reserved = (leading ?? []).Where(t => t.Length > 0).ToList();
        // Each leading term is charged its length plus one separator.
        var reservedCharacters = reserved.Sum(t => Graphemes.Count(t) + 1);
        var terms = new List<string>();
        var characters = 0;
        foreach (var term in Terms(text))
        {
            // A term the leading ones already carry takes none of the budget.
            if (reserved.Any(r => Graphemes.SameCharacters(r, term))) continue;
            // The term limit counts leading and vocabulary terms together.
            if (terms.Count + reserved.Count >= WhisperPromptTermLimit) break;
            // The "、" separator counts as one character.
            var next = (terms.Count == 0 ? 0 : 1) + Graphemes.Count(term);

            // Character count approximates tokens.
            if (characters + next + reservedCharacters > WhisperPromptCharacterLimit) break;

            // A term that does not fit ends the loop rather than being skipped, so a shorter later
            // term is never squeezed in and the result stays a prefix. For example, '東京' costs 2
            // as the first term and '大阪' costs 3 after it.
            characters += next;
            terms.Add(term);
        }

        return string.Join("、", reserved.Concat(terms));
    }
}
