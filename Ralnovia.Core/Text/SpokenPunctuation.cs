using System.Linq;

namespace Ralnovia.Core.Text;

/// <summary>
/// Turns the names of marks spoken aloud back into the marks: 'ハテナマーク' becomes '？',
/// 'ビックリマーク' becomes '！', 'question mark' becomes '?'.
/// </summary>
public static class SpokenPunctuation
{
    /// <summary>Terms handed to the recognizer so that it writes the spoken mark names correctly.
    /// Japanese only.</summary>
    public static IReadOnlyList<string> WhisperTerms(bool enabled, string foldedLanguage) =>
        enabled && foldedLanguage == "ja" ? ["ハテナマーク", "ビックリマーク"] : [];

    /// <summary>
    /// Matching runs on folded graphemes, while the output is built from the original graphemes.
    /// Both arrays share indices.
    /// </summary>
    public static string Apply(string text)
    {
        if (text.Length == 0)
        {
            return text;
        }
        var characters = Graphemes.Split(text);
        // Fold maps each grapheme to exactly one string, so folded[i] always stands for
        // characters[i].
        var folded = characters.Select(Fold).ToArray();

        var matches = new List<Match>();
        var index = 0;
        while (index < characters.Length)
        {
            Name? exact = null;
            // Sorted longest first, so a longer name wins over a shorter one starting at the same
            // place.
            foreach (var name in UnambiguousNames)
            {
                if (MatchesName(name, folded, index) && IsDictated(name, characters, folded, index))
                {
                    exact = name;
                    break;
                }
            }
            // Scanning resumes after the match, so matches never overlap and come in ascending
            // order. Rewrite depends on that.
            if (exact is not null)
            {
                matches.Add(new Match(index, exact.Spoken.Length, exact.Mark));
                index += exact.Spoken.Length;
                continue;
            }
            // The fuzzy match is tried only where no exact name is dictated at this position.
            if (NearMarkName(characters, folded, index) is { } near)
            {
                matches.Add(near);
                index += near.Length;
                continue;
            }
            index++;
        }
        return Rewrite(characters, matches);
    }

    // A katakana word ending in 'マーク' whose stem is within one edit of a mark's name
    // is taken as that mark.
    private static Match? NearMarkName(string[] characters, string[] folded, int start)
    {
        // Only the start of a katakana run is considered, so a name inside a longer katakana word
        // is never taken.
        if (!IsKatakana(characters[start]) || start != 0 && IsKatakana(characters[start - 1]))
        {
            return null;
        }
        var end = start;
        while (end < characters.Length && IsKatakana(characters[end]))
        {
            end++;
        }
        // For example, 'ハテナマーク' is a six-grapheme run with a stem of 3. Because the stem must be
        // at least 3, the suffix check below never reads before start.
        var stem = end - start - MarkSuffix.Length;  // length of the part before 'マーク'
        if (stem is < 3 or > 6)
        {
            return null;
        }
        // The comparison is on folded graphemes, which is why MarkSuffix is folded the same way.
        for (var i = 0; i < MarkSuffix.Length; i++)
        {
            if (folded[end - MarkSuffix.Length + i] != MarkSuffix[i])
            {
                return null;
            }
        }
        var word = new string[stem];
        Array.Copy(folded, start, word, 0, stem);
        string? mark = null;
        foreach (var (stemWord, markText) in NearStems)
        {
            // One edit allowed: 'ハテネ' and 'ビクリ' are each one edit from a stem.
            if (EditDistance(word, stemWord) <= 1)
            {
                mark = markText;
                break;
            }
        }
        if (mark is null)
        {
            return null;
        }
        // Followed by a particle or after 'の', the name is a noun in the sentence.
        if (end < characters.Length && NounParticles.Contains(characters[end]) || start > 0 && characters[start - 1] == "の")
        {
            return null;
        }
        return new Match(start, end - start, mark);
    }

    /// <summary>
    /// Only single-character graphemes count. A grapheme carrying a combining mark breaks the
    /// katakana run.
    /// </summary>
    private static bool IsKatakana(string grapheme)
    {
        if (grapheme.Length != 1)
        {
            return false;
        }
        var c = grapheme[0];
        return c is >= 'ァ' and <= 'ヺ' || c == 'ー';
    }

    /// <summary>
    /// Levenshtein distance over grapheme arrays, keeping two rows. For example, [ハ,テ,ナ] against
    /// [ハ,テ,ネ] gives 1.
    /// </summary>
    public static int EditDistance(string[] a, string[] b)
    {
        if (a.Length == 0)
        {
            return b.Length;
        }
        if (b.Length == 0)
        {
            return a.Length;
        }
        var row = Enumerable.Range(0, b.Length + 1).ToArray();
        for (var i = 1; i <= a.Length; i++)
        {
            var next = new int[b.Length + 1];
            next[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                next[j] = Math.Min(Math.Min(row[j] + 1, next[j - 1] + 1),
                                   row[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            }
            row = next;
        }
        return row[b.Length];
    }

    private static string Fold(string grapheme)
    {
        if (grapheme.Length == 1 && grapheme[0] is >= 'A' and <= 'Z')
        {
            // Adding 32 maps 'A'..'Z' onto 'a'..'z'.
            return ((char)(grapheme[0] + 32)).ToString();  // ASCII capitals fold to lower case
        }
        return Graphemes.Canonical(Replacer.FoldKana(grapheme));
    }

    private static bool MatchesName(Name name, string[] folded, int start)
    {
        if (start + name.Spoken.Length > folded.Length)
        {
            return false;
        }
        for (var i = 0; i < name.Spoken.Length; i++)
        {
            if (folded[start + i] != name.Spoken[i])
            {
                return false;
            }
        }
        return true;
    }

    // A Latin name inside a longer word, or after an article ('the question mark'), is talked about, not dictated.
    // A Japanese name followed by a particle or after 'の' is a noun in the sentence, not dictated.
    private static bool IsDictated(Name name, string[] characters, string[] folded, int start)
    {
        var end = start + name.Spoken.Length;
        var before = start > 0 ? characters[start - 1] : null;
        var after = end < characters.Length ? characters[end] : null;
        if (name.IsLatin)
        {
            // Latin names must stand as whole words, with no letter or digit touching either side.
            if (before is not null && (Graphemes.IsLetter(before) || Graphemes.IsNumber(before)) ||
                after is not null && (Graphemes.IsLetter(after) || Graphemes.IsNumber(after)))
            {
                return false;
            }
            // 'the question mark': the speaker is talking about the mark.
            return !LatinDeterminers.Contains(PreviousWord(folded, start));
        }
        // 'ハテナマークを' uses the name as a noun.
        if (after is not null && NounParticles.Contains(after) ||
            before == "の")  // 'の' before it: the name is a noun as well
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the ASCII letters just before index, skipping spaces. It returns "" when there are
    /// none, and "" is not a determiner.
    /// </summary>
    private static string PreviousWord(string[] folded, int index)
    {
        var i = index - 1;
        while (i >= 0 && folded[i] == " ")
        {
            i--;
        }
        var tail = new List<string>();
        while (i >= 0 && Graphemes.IsAscii(folded[i]) && Graphemes.IsLetter(folded[i]))
        {
            tail.Insert(0, folded[i]);
            i--;
        }
        return string.Concat(tail);
    }

    /// <summary>
    /// Any mark other than the exclamation forms is treated as a question mark.
    /// </summary>
    private static bool IsSameMark(string mark, string candidate) =>
        mark is "！" or "!" ? candidate is "！" or "!" : candidate is "？" or "?";

    private static string Rewrite(string[] characters, List<Match> matches)
    {
        var output = new List<string>(characters.Length);
        // literalLead is the output length right after the last inserted mark. Absorption and
        // de-duplication stop there, so a mark from an earlier match is never removed: two names
        // in a row give two marks.
        var literalLead = 0;
        var scan = 0;
        foreach (var match in matches)
        {
            if (match.Start < scan)
            {
                continue;  // never reached: overlaps are resolved matching time
            }
            for (var i = scan; i < match.Start; i++)
            {
                output.Add(characters[i]);
            }
            // Punctuation and spaces right before the name give way to the mark.
            while (output.Count > literalLead && AbsorbedBefore.Contains(output[^1]))
            {
                output.RemoveAt(output.Count - 1);
            }
            // The same mark already written before the name is not doubled.
            if (output.Count > literalLead && IsSameMark(match.Mark, output[^1]))
            {
                output.RemoveAt(output.Count - 1);
            }
            output.Add(match.Mark);
            literalLead = output.Count;
            scan = match.Start + match.Length;
            // At most one punctuation mark after the name is dropped. Whitespace after it is kept.
            if (scan < characters.Length && AbsorbedAfter.Contains(characters[scan]))
            {
                scan++;  // 'ハテナマーク、' must not keep the comma next to the mark
            }
        }
        for (var i = Math.Min(scan, characters.Length); i < characters.Length; i++)
        {
            output.Add(characters[i]);
        }
        return string.Concat(output);
    }

    // Names that always mean the mark.
    private static readonly Name[] UnambiguousNames = new[]
    {
        new Name("エクスクラメーションマーク", "！"),
        new Name("クエスチョンマーク", "？"),
        new Name("ビックリマーク", "！"),
        new Name("ハテナマーク", "？"),
        new Name("exclamation point", "!"),
        new Name("exclamation mark", "!"),
        new Name("question mark", "?"),
    }.OrderByDescending(n => n.Spoken.Length).ToArray();  // longer names are tried first

    // Stems that, with up to one edit and followed by 'マーク', are taken as the mark.
    private static readonly (string[] Word, string Mark)[] NearStems = new[]
    {
        (Graphemes.Split("ハテナ").Select(Fold).ToArray(), "？"),
        (Graphemes.Split("ビックリ").Select(Fold).ToArray(), "！"),
    };

    /// <summary>
    /// Folded like the text, so the suffix check compares folded forms.
    /// </summary>
    private static readonly string[] MarkSuffix =
        Graphemes.Split("マーク").Select(Fold).ToArray();

    // A particle after a name makes it a noun in the sentence.
    private static readonly HashSet<string> NounParticles = new(StringComparer.Ordinal)
    {
        "を", "が", "の", "は", "も", "に", "で", "と", "や", "へ",
    };

    /// <summary>
    /// Compared against the lower-cased word, so 'The question mark' is also kept as words.
    /// </summary>
    private static readonly HashSet<string> LatinDeterminers = new(StringComparer.Ordinal)
    {
        "a", "an", "the", "this", "that",
    };

    private static readonly HashSet<string> AbsorbedBefore = new(StringComparer.Ordinal)
    {
        "、", "。", ",", ".", "，", "．", " ", "\u3000",
    };

    /// <summary>
    /// Unlike AbsorbedBefore, this holds no spaces, so spacing after a mark survives.
    /// </summary>
    private static readonly HashSet<string> AbsorbedAfter = new(StringComparer.Ordinal)
    {
        "、", "。", ",", ".", "，", "．",
    };

    private sealed class Name
    {
        public Name(string spoken, string mark)
        {
            Spoken = Graphemes.Split(spoken).Select(Fold).ToArray();
            Mark = mark;
            // A name counts as Latin when every character is ASCII.
            IsLatin = spoken.All(c => c < 128);
        }
        public string[] Spoken { get; }
        public string Mark { get; }
        public bool IsLatin { get; }
    }

    private sealed record Match(int Start, int Length, string Mark);
}
