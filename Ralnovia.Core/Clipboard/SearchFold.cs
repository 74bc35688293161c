using Ralnovia.Core.Text;

namespace Ralnovia.Core.Clipboard;

/// <summary>
/// The search fold: AND of whitespace-separated terms, case- and
/// diacritics-insensitive. A term is found when the fold of the whole haystack
/// contains the fold of the term; no per-entry index is kept. Fold = NFKD then
/// NFC then NFD with the combining marks dropped, then NFC and invariant case
/// mapping (ß/ẞ and final sigma included), so ligatures such as ﬁ collapse.
/// Kana keep their voicing marks. Presentation only: no store mutation.
/// </summary>
public static class SearchFold
{
    /// <summary>Whitespace-separated query terms, in order; empty for a blank query.</summary>
    public static IReadOnlyList<string> Terms(string query)
    {
        var terms = new List<string>();
        var current = new System.Text.StringBuilder();
        foreach (var c in query)
        {
            if (char.IsWhiteSpace(c))
            {
                if (current.Length > 0) { terms.Add(current.ToString()); current.Clear(); }
            }
            else current.Append(c);
        }
        if (current.Length > 0) terms.Add(current.ToString());
        return terms;
    }

    /// <summary>True when every term's fold is contained in the haystack's fold.</summary>
    public static bool Matches(string haystack, string query)
    {
        var terms = Terms(query);
        // A blank query matches every haystack.
        if (terms.Count == 0) return true;
        var folded = Fold(haystack);
        return terms.All(term => TermFound(folded, term));
    }

    private static bool TermFound(string foldedHaystack, string term)
    {
        // A term that starts with a combining mark after normalization never
        // matches.
        var canonicalTerm = NormalizeSafely(
            NormalizeSafely(term, System.Text.NormalizationForm.FormKD),
            System.Text.NormalizationForm.FormC);
        // This check runs on the NFKC form, before marks are stripped, so a fold that would be
        // non-empty cannot rescue the term.
        if (IsCombiningMark(canonicalTerm, 0)) return false;
        var needle = Fold(term);
        // An empty needle never matches.
        return needle.Length > 0 && foldedHaystack.Contains(needle, StringComparison.Ordinal);
    }

    /// <summary>
    /// Fold accents, German letters and final sigma.
    /// </summary>
    public static string Fold(string text)
    {
        // Normalization and mark removal leave ASCII unchanged, so lowercasing is the whole fold
        // here.
        if (IsAscii(text)) return text.ToLowerInvariant();
        // NFKD expands compatibility forms such as ﬁ to "fi". The final NFD splits é into e plus
        // U+0301 so the mark can be dropped.
        var compatible = NormalizeSafely(NormalizeSafely(
            NormalizeSafely(text, System.Text.NormalizationForm.FormKD),
            System.Text.NormalizationForm.FormC),
            System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(compatible.Length);
        // Tracks whether the last base character was kana. Marks after any other base are dropped.
        var inKana = false;
        for (var index = 0; index < compatible.Length;)
        {
            if (IsCombiningMark(compatible, index))
            {
                // Kana keep their combining voiced/semi-voiced marks (U+3099/U+309A);
                // every other mark is a diacritic and is dropped.
                if (inKana && (compatible[index] is '\u3099' or '\u309A')) sb.Append(compatible[index]);
            }
            else
            {
                inKana = IsKana(compatible[index]);
                sb.Append(compatible[index]);
                // Both halves of a surrogate pair are copied together, so astral characters
                // survive intact.
                if (char.IsSurrogatePair(compatible, index)) sb.Append(compatible[index + 1]);
            }
            index += char.IsSurrogatePair(compatible, index) ? 2 : 1;
        }
        // NFC recomposes kana with their kept marks, e.g. か + U+3099 becomes が.
        var folded = NormalizeSafely(sb.ToString(), System.Text.NormalizationForm.FormC);
        var casefolded = new System.Text.StringBuilder(folded.Length);
        foreach (var scalar in folded.EnumerateRunes())
        {
            switch (scalar.Value)
            {
                // ß and ẞ both fold to "ss".
                case 0x00DF:
                case 0x1E9E:
                    casefolded.Append("ss");
                    break;
                // Final and medial sigma are one fold.
                case 0x03C2:
                    casefolded.Append('σ');
                    break;
                default:
                    // Lowercasing per Rune also covers letters outside the BMP.
                    casefolded.Append(System.Text.Rune.ToLowerInvariant(scalar).ToString());
                    break;
            }
        }
        return casefolded.ToString();
    }

    private static string NormalizeSafely(
        string text,
        System.Text.NormalizationForm form)
    {
        // Invalid UTF-16 such as a lone surrogate makes Normalize throw. The text then passes
        // through unnormalized.
        try { return text.Normalize(form); }
        catch (ArgumentException) { return text; }
    }

    private static bool IsAscii(string text)
    {
        foreach (var c in text) if (c >= 0x80) return false;
        return true;
    }

    /// <summary>Hiragana and katakana U+3040..U+30FF plus half-width katakana U+FF66..U+FF9F.</summary>
    private static bool IsKana(char c)
    {
        return c is >= '\u3040' and <= '\u30FF' or >= '\uFF66' and <= '\uFF9F';
    }

    private static bool IsCombiningMark(string text, int index)
    {
        var category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(text, index);
        // Spacing marks (Mc) are not counted, so they survive the fold.
        return category is System.Globalization.UnicodeCategory.NonSpacingMark
            or System.Globalization.UnicodeCategory.EnclosingMark;
    }
}
