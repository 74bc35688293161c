using System.Text;
using Ralnovia.Core.Text;

namespace Ralnovia.Core.Recognition;

/// <summary>Collapses the repeated output a recognizer produces when it gets stuck.</summary>
/// <remarks>
/// Whisper can get stuck on a sound and print it over and over.
/// The repeated stretch is collapsed to one copy, and a result that is
/// still longer than its audio could hold keeps only what came before
/// the loop.
/// </remarks>
public static class RepetitionLoop
{
    /// <summary>The fewest repeats that are collapsed at all.</summary>
    public const int MinimumRepeats = 3;

    /// <summary>The fewest characters a run has to add up to before it counts as a loop.</summary>
    public const int MinimumRunCharacters = 10;

    /// <summary>The most phrases a repeated unit can span.</summary>
    public const int MaxUnitPhrases = 4;

    /// <summary>The most characters a repeated unit can have.</summary>
    public const int MaxUnitCharacters = 12;

    /// <summary>The most characters the speech could have held in the audio's length.</summary>
    public const double MaxCharactersPerSecond = 25;

    /// <summary>The least for any recording, so that a short utterance is not cut short.</summary>
    public const int MinimumAllowance = 20;

    /// <summary>How many characters this duration can contain.</summary>
    public static int Allowance(double duration) => Math.Max(MinimumAllowance, (int)Math.Ceiling(duration * MaxCharactersPerSecond));

    /// <summary>
    /// The result with its stutter collapsed.
    /// Repeated phrases are collapsed first; repeated characters are then
    /// collapsed before and after the first loop.
    /// </summary>
    public static (string Text, int? FirstOccurrence) Collapsed(string text)
    {
        var (phrased, phraseAt) = CollapsingPhrases(text);
        // With no phrase loop, the whole text goes through the character pass alone.
        if (phraseAt is null) return CollapsingCharacters(text);
        // Each side of the phrase loop is collapsed separately, so no character run spans its
        // start.
        var (head, headAt) = CollapsingCharacters(Graphemes.Prefix(phrased, phraseAt.Value));
        var (tail, _) = CollapsingCharacters(Graphemes.DropFirst(phrased, phraseAt.Value));
        // If the head has no character loop, the first loop is the phrase loop, which starts right
        // after the collapsed head.
        return (head + tail, headAt ?? Graphemes.Count(head));
    }

    /// <summary>
    /// The collapsed result; if it is still longer than its audio could hold,
    /// only the text before the loop is kept.
    /// </summary>
    public static string Guarded(string text, double? duration)
    {
        // A 0.5 s recording allows ceil(12.5) = 13, raised to 20, and 2 s allows 50. With no
        // duration, the text is never cropped.
        var allowance = duration.HasValue ? Allowance(duration.Value) : (int?)null;
        var (collapsed, firstOccurrence) = Collapsed(text);
        // Cropping needs both a loop and a collapsed result longer than the allowance.
        if (allowance is not null && firstOccurrence is not null && Graphemes.Count(collapsed) > allowance)
        {
            var cropped = TrimBoth(Graphemes.Prefix(collapsed, firstOccurrence.Value));
            // If only separators or whitespace precede the loop, the collapsed text is kept rather
            // than returning empty.
            if (cropped.Length > 0) collapsed = cropped;
        }
        return collapsed;
    }

    /// <summary>The text without separators and whitespace at both ends.</summary>
    private static string TrimBoth(string text)
    {
        var start = 0;
        var end = text.Length;
        while (start < end && IsTrimmed(text[start])) start++;
        while (end > start && IsTrimmed(text[end - 1])) end--;
        return text[start..end];
    }

    private static bool IsTrimmed(char c) => Array.IndexOf(TrimSeparators, c) >= 0 || char.IsWhiteSpace(c);

    /// <summary>A phrase, with the separators that followed it.</summary>
    private sealed record Phrase(string Text, string Tail, int Characters);

    /// <remarks>
    /// A phrase is the speech between two of these.
    /// A space after a comma goes with the comma into the tail, so that the
    /// phrase itself is the same whether or not there was a gap.
    /// </remarks>
    private static readonly HashSet<string> SeparatorCharacters = new(StringComparer.Ordinal) { "、", "，", ",", "。", "．", " ", "\u3000" };

    /// <summary>
    /// Spaces are left out here because IsTrimmed covers them with char.IsWhiteSpace.
    /// </summary>
    private static readonly char[] TrimSeparators = ['、', '，', ',', '。', '．'];

    /// <summary>The text split into phrases, each with the separators that follow it.</summary>
    private static List<Phrase> PhrasesOf(string text)
    {
        var phrases = new List<Phrase>();
        var current = new StringBuilder();
        var characters = 0;
        var tail = new StringBuilder();
        // Consecutive separators all go into the tail of the phrase before them.
        foreach (var grapheme in Ralnovia.Core.Text.Graphemes.Split(text))
        {
            if (SeparatorCharacters.Contains(grapheme)) { tail.Append(grapheme); continue; }
            // A non-separator after separators closes the phrase. Leading separators give a first
            // phrase with empty text.
            if (tail.Length > 0) { phrases.Add(new Phrase(current.ToString(), tail.ToString(), characters)); current.Clear(); characters = 0; tail.Clear(); }
            current.Append(grapheme);
            characters++;
        }
        // The remainder is a phrase, so that trailing spaces and commas stay where they were.
        if (current.Length > 0 || tail.Length > 0) phrases.Add(new Phrase(current.ToString(), tail.ToString(), characters));
        return phrases;
    }

    /// <summary>The same collapse over phrases, which is how long utterances are repeated.</summary>
    private static (string Text, int? FirstOccurrence) CollapsingPhrases(string text)
    {
        var phrases = PhrasesOf(text);
        // A loop is at least three repetitions, so that three phrases is the fewest that can be one.
        if (phrases.Count < 3) return (text, null);
        var sb = new StringBuilder();
        var characters = 0;
        int? firstOccurrence = null;
        for (var at = 0; at < phrases.Count; )
        {
            var found = false;
            for (var size = 1; size <= MaxUnitPhrases && !found; size++)
            {
                // The unit must fit three times in what is left. Smaller units are tried first, so
                // the shortest repeating unit wins.
                if (at + size * 3 > phrases.Count) continue;
                var unitCharacters = 0;
                var empty = false;
                for (var k = 0; k < size; k++) { empty |= phrases[at + k].Text.Length == 0; unitCharacters += phrases[at + k].Characters; }
                // A unit holding a separator-only phrase is never taken as a loop.
                if (empty) continue;
                var repeats = 1;
                while (at + (repeats + 1) * size <= phrases.Count && SameUnit(phrases, at, at + repeats * size, size)) repeats++;
                // Only phrase text counts, not tails. A 3-character phrase said 3 times is 9 and
                // stays, but said 4 times it is 12 and collapses.
                if (repeats < MinimumRepeats || unitCharacters * repeats < MinimumRunCharacters) continue;
                var next = at + repeats * size;
                // A partial copy of the unit after the full repeats, up to size - 1 phrases, is
                // swallowed as well.
                for (var part = 0; next < phrases.Count && part < size - 1 && Graphemes.SameCharacters(phrases[next].Text, phrases[at + part].Text); next++, part++) { }
                // Counted in graphemes of the output, and only for the first loop.
                firstOccurrence ??= characters;
                // One copy of the unit is kept, ending with the tail of the last repetition.
                for (var k = at; k < at + size - 1; k++) { var part = phrases[k].Text + phrases[k].Tail; sb.Append(part); characters += Graphemes.Count(part); }
                var last = phrases[at + size - 1].Text + phrases[next - 1].Tail;
                sb.Append(last);
                characters += Graphemes.Count(last);
                at = next;
                found = true;
            }
            if (!found)
            {
                var phrase = phrases[at].Text + phrases[at].Tail;
                sb.Append(phrase);
                characters += Graphemes.Count(phrase);
                at++;
            }
        }
        return (sb.ToString(), firstOccurrence);
    }

    private static bool SameUnit(List<Phrase> list, int a, int b, int size) { for (var k = 0; k < size; k++) if (!Graphemes.SameCharacters(list[a + k].Text, list[b + k].Text)) return false; return true; }

    /// <summary>
    /// Collapses each run of a repeated unit of characters to one copy.
    /// </summary>
    private static (string Text, int? FirstOccurrence) CollapsingCharacters(string text)
    {
        var characters = Ralnovia.Core.Text.Graphemes.Split(text);
        var collapsed = new List<string>(characters.Length);
        int? firstOccurrence = null;

        for (var at = 0; at < characters.Length;)
        {
            var found = false;
            // Units start at 2 characters, so twelve copies of one letter collapse to two copies
            // rather than one.
            for (var size = 2; size <= MaxUnitCharacters && !found; size++)
            {
                if (at + size * 3 > characters.Length) continue;
                var repeats = 1;
                while (at + (repeats + 1) * size <= characters.Length && SameRun(characters, at, at + repeats * size, size)) repeats++;
                // "abc" three times is 9 characters and stays, while four times is 12 and
                // collapses to "abc".
                if (repeats < MinimumRepeats || size * repeats < MinimumRunCharacters) continue;
                var next = at + repeats * size;
                // Swallows a trailing partial copy of the unit, as in "abcabcabcab".
                for (var k = 0; next < characters.Length && k < size - 1 && Graphemes.SameCharacters(characters[next], characters[at + k]); next++, k++) { }
                // An index into the collapsed graphemes, not into the input.
                firstOccurrence ??= collapsed.Count;
                for (var k = 0; k < size; k++) collapsed.Add(characters[at + k]);
                at = next;
                found = true;
            }
            if (!found) { collapsed.Add(characters[at]); at++; }
        }

        return (string.Concat(collapsed), firstOccurrence);
    }

    private static bool SameRun(string[] characters, int a, int b, int size)
    {
        for (var k = 0; k < size; k++) if (!Graphemes.SameCharacters(characters[a + k], characters[b + k])) return false;
        return true;
    }
}
