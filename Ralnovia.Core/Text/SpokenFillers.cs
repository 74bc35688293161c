namespace Ralnovia.Core.Text;

/// <summary>
/// Removes spoken fillers ('えーっと', 'えっと', 'あのー', ...) from dictated text.
/// Fillers that are also ordinary words ('あの', 'その', 'まあ') are removed only when a comma
/// follows them and no hiragana comes right before them.
/// </summary>
public static class SpokenFillers
{
    // Listed among the fillers, but never removed by the rules.
    private const string KeptByRules = "なんか";

    // Characters after which a filler stands at the start of a sentence.
    private const string SentenceStarts = "。！？!?\n\r";

    // A filler at the start of a sentence followed by one of these is left in place.
    private const string MarkAfterInterjection = "！!？?〜ー…";

    // The second field marks fillers that are also ordinary words: those go only before a comma.
    private static readonly (string Spoken, bool OrdinaryWord)[] Entries =
    [
        ("えーっと", false), ("ええっと", false),
        ("えーと", false), ("ええと", false), ("えっと", false), ("えと", false),
        ("あのー", false), ("あの", true), ("その", true), ("まあ", true),
        ("えー", false), ("あー", false), ("なんか", false)
    ];

    /// <summary>
    /// Scans left to right, and at each position the first filler in Entries that applies is
    /// removed. If nothing but whitespace and punctuation would remain, the original text is
    /// returned unchanged.
    /// </summary>
    public static string RuleStripped(string text)
    {
        var output = new System.Text.StringBuilder(text.Length);
        var index = 0;
        while (index < text.Length)
        {
            var skipped = 0;
            // Order matters because the first entry that applies wins: 'えーっと' is tried before 'えー'
            // and 'あのー' before 'あの'.
            foreach (var (spoken, ordinaryWord) in Entries)
            {
                if (spoken == KeptByRules || string.CompareOrdinal(text, index, spoken, 0, spoken.Length) != 0)
                {
                    continue;
                }
                var after = index + spoken.Length;
                char? following = after < text.Length ? text[after] : null;
                if (ordinaryWord)
                {
                    // Without a comma after it, or right after hiragana, it is a word of its own ('あの人').
                    if (following != '、' || (output.Length > 0 && IsHiragana(output[^1])))
                    {
                        continue;
                    }
                    skipped = spoken.Length + 1; // the following comma goes with it
                    break;
                }
                // A following comma is removed along with the filler.
                if (following == '、') { skipped = spoken.Length + 1; break; }
                // A following full stop is dropped too only at a sentence start ('。えー。' leaves
                // '。'). Mid-sentence the stop stays because it ends that sentence.
                if (following == '。') { skipped = spoken.Length + (AtSentenceStart(output) ? 1 : 0); break; }
                // At a sentence start, any other following character lets the filler go unless it
                // is one of the interjection marks. Mid-sentence, or at the very end of the text,
                // the filler is kept.
                if (following is { } mark && AtSentenceStart(output) && !MarkAfterInterjection.Contains(mark))
                {
                    skipped = spoken.Length;
                    break;
                }
            }
            // When nothing is removed, only one character is copied, so a filler can still begin
            // at the next position.
            if (skipped > 0)
            {
                index += skipped;
                continue;
            }
            output.Append(text[index]);
            index++;
        }

        var cleaned = output.ToString();
        // Collapse the punctuation left doubled by the removals.
        foreach (var (doubled, single) in new[] { ("、、", "、"), ("、。", "。"), ("。、", "。") })
        {
            // One Replace pass can leave a pair behind: three commas become two. So each pair is
            // replaced until none is left.
            while (cleaned.Contains(doubled, StringComparison.Ordinal))
            {
                cleaned = cleaned.Replace(doubled, single, StringComparison.Ordinal);
            }
        }
        // Leading commas and whitespace are what remain when a filler opened the text.
        var lead = 0;
        while (lead < cleaned.Length && (cleaned[lead] == '、' || char.IsWhiteSpace(cleaned[lead])))
        {
            lead++;
        }
        cleaned = cleaned[lead..];
        // Only punctuation left: the original text is kept.
        foreach (var ch in cleaned)
        {
            if (!char.IsWhiteSpace(ch) && !"、。，．,.".Contains(ch))
            {
                return cleaned;
            }
        }
        return text;
    }

    /// <summary>
    /// This reads the output built so far, so it sees the text after earlier removals, not the
    /// original.
    /// </summary>
    private static bool AtSentenceStart(System.Text.StringBuilder output)
    {
        for (var i = output.Length - 1; i >= 0; i--)
        {
            if (!char.IsWhiteSpace(output[i]))
            {
                return SentenceStarts.Contains(output[i]);
            }
        }
        return true;  // nothing dictated before it: the utterance set off here
    }

    /// <summary>
    /// The hiragana block, ぁ through ゟ.
    /// </summary>
    private static bool IsHiragana(char c) => c is >= 'ぁ' and <= 'ゟ';
}
