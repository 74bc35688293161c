using System.Text;

namespace Ralnovia.Core.Recognition;

public sealed record SpeechWord(string Text, double Start, double End);
public sealed record UtteranceCorrection(
    double Start,
    double End,
    string Text,
    // Set where a scene cut delimited this window, so the boundary may overlap the
    // neighbouring word by more than usual.
    bool CutStart = false,
    bool CutEnd = false);
public sealed record TranscriptMergeResult(string Text, int AcceptedCorrections, int RejectedCorrections);

public static class TranscriptReconciler
{
    // Words this many in a row with nothing into which to align mean the correction lost them,
    // in which case the timestamped transcript stands.
    const int DroppedWordRun = 3;
    // A corrected utterance is cut to the silence the scene detector saw, which tends to be
    // slightly less than what the speaker does, so shorter gaps cover nothing.
    const double SentencePause = 0.2;
    const double ClausePause = 0.35;
    // Adjacent scenes overlap by padding on both sides, and can disagree at the join. Where
    // they disagree only slightly, let the later one through and end the earlier one at the
    // midpoint; a larger disagreement means the earlier one will be rejected and must keep
    // its full span to compete with the whole-file read.
    const double PaddingOverlap = 0.45;
    static readonly string[] SentenceEndings = ["ます", "です", "ました", "でした", "ません", "ましょう", "でしょう", "ください", "下さい"];

    sealed record Piece(string Text, double Start, double End);

    public static TranscriptMergeResult Merge(
        IReadOnlyList<SpeechWord> words,
        IEnumerable<UtteranceCorrection> corrections)
    {
        var last = 0.0;
        foreach (var word in words)
        {
            // Starts must not decrease, but a word's end may pass the next word's start. If any
            // word breaks these rules, its timings cannot place a correction, so the plain words
            // are joined and every correction counts as rejected.
            if (!double.IsFinite(word.Start) || !double.IsFinite(word.End) || word.Start < last || word.End < word.Start)
                return new TranscriptMergeResult(
                    JapaneseTokenSpacing.Clean(string.Join(" ", words.Select(static w => w.Text))),
                    0,
                    corrections.Count());

            last = word.Start;
        }

        var pieces = new List<Piece>();
        var cursor = 0;
        var accepted = 0;
        var rejected = 0;
        var settled = 0.0;
        // This loop relies on corrections arriving sorted by start. `settled` is the end of the
        // last correction that passed validation, whether accepted or not, so a window overlapping
        // it beyond the midpoint trim is rejected.
        foreach (var correction in WithoutPaddingOverlap(corrections))
        {
            if (!double.IsFinite(correction.Start)
                || !double.IsFinite(correction.End)
                || correction.Start < settled
                || correction.End <= correction.Start)
            {
                rejected++;
                continue;
            }

            // A word belongs to a window by its midpoint. For example, a word at 1.0–1.4 (midpoint
            // 1.2) falls inside a window starting at 1.1.
            while (cursor < words.Count && Midpoint(words[cursor]) < correction.Start)
                pieces.Add(Whole(words[cursor++]));

            var start = cursor;
            while (cursor < words.Count && Midpoint(words[cursor]) < correction.End)
                cursor++;
            var replaced = JapaneseTokenSpacing.Clean(string.Join(" ", words.Skip(start).Take(cursor - start).Select(static w => w.Text)));
            var replacement = JapaneseTokenSpacing.Clean(correction.Text);
            // A word's clipped ends swallow syllables and make the result unreadable. The
            // boundary may fall further into a word only where a scene cut fell there.
            var cut = words.Any(w =>
                Straddles(w, correction.Start, correction.CutStart) ||
                Straddles(w, correction.End, correction.CutEnd));
            // A recogniser that follows its prompt padding rewrites the proper nouns and drops
            // whole runs of real speech. Accept only a replacement of comparable length.
            var sane = replacement.Length > 0
                && replacement.Length >= replaced.Length * 0.55
                && replacement.Length <= Math.Max(128, replaced.Length * 3);
            var alignment = !cut && sane ? new Alignment(words, start, cursor, replacement) : null;
            if (alignment is not null && !alignment.DropsWords())
            {
                // A window covering no words keeps the correction's own times. Otherwise the piece
                // spans the first word's start to the last word's end, so pauses to neighbouring
                // pieces come from word timings.
                pieces.Add(cursor > start
                    ? new Piece(alignment.WithPauses(), words[start].Start, words[cursor - 1].End)
                    : new Piece(replacement, correction.Start, correction.End));
                accepted++;
            }
            else
            {
                // The cursor is already past the window, so the original words are re-added from
                // `start` in order.
                while (cursor > start)
                    pieces.Add(Whole(words[start++]));
                rejected++;
            }

            settled = correction.End;
        }
        while (cursor < words.Count)
            pieces.Add(Whole(words[cursor++]));

        var text = new System.Text.StringBuilder();
        for (var index = 0; index < pieces.Count; index++)
        {
            if (index > 0)
                text.Append(Mark(text.ToString(), pieces[index].Start - pieces[index - 1].End, false)).Append(' ');
            text.Append(pieces[index].Text);
        }
        // An infinite pause lets a final sentence ending take "。", while `atEnd` stops a trailing
        // "、".
        text.Append(Mark(text.ToString(), double.PositiveInfinity, true));

        return new TranscriptMergeResult(JapaneseTokenSpacing.Clean(text.ToString()), accepted, rejected);
    }

    static List<UtteranceCorrection> WithoutPaddingOverlap(IEnumerable<UtteranceCorrection> corrections)
    {
        var ordered = corrections.OrderBy(static c => c.Start).ToList();
        for (var i = 1; i < ordered.Count; i++)
        {
            var earlier = ordered[i - 1];
            var later = ordered[i];
            var overlap = earlier.End - later.Start;
            // Example: 1.0–3.3 followed by 3.0–5.0 overlap by 0.3, so both become joined at 3.15.
            // A 0.6 overlap, or a window nested inside another, is left as it is.
            if (overlap is > 0 and <= PaddingOverlap
                && later.Start > earlier.Start && later.End > earlier.End)
            {
                var mid = later.Start + overlap / 2;
                ordered[i - 1] = earlier with { End = mid };
                // The next pass reads `ordered[i]` as its earlier window, so the trimmed start
                // carries into the following pair.
                ordered[i] = later with { Start = mid };
            }
        }

        return ordered;
    }

    static Piece Whole(SpeechWord word) => new(word.Text, word.Start, word.End);

    static double Midpoint(SpeechWord word) => (word.Start + word.End) / 2;

    static bool Straddles(SpeechWord word, double time, bool cut = false)
    {
        // A scene cut tolerates more overlap with a word than an ordinary boundary does.
        var margin = cut ? 0.12 : 0.02;
        // Example: a word at 1.0–1.5 and a boundary at 1.1. With the 0.02 margin the boundary
        // straddles the word (1.02 < 1.1); with the cut margin it does not (1.12 > 1.1).
        return word.Start + margin < time && word.End - margin > time;
    }

    static string Mark(string before, double pause, bool atEnd)
    {
        // Only the last 32 characters are examined. Empty text, a trailing punctuation mark or a
        // non-Japanese final character gets no mark.
        var text = JapaneseTokenSpacing.Clean(before.Substring(Math.Max(0, before.Length - 32)));
        if (text.Length == 0
            || char.IsPunctuation(text[^1])
            || !JapaneseTokenSpacing.IsJapanese(text[^1]))
            return "";
        if (EndsSentence(text))
            return pause >= SentencePause ? "。" : "";
        return !atEnd && pause >= ClausePause ? "、" : "";
    }

    static bool EndsInWonder(string text)
    {
        var end = text.Length;
        while (end > 0 && "ー〜～あぁ".Contains(text[end - 1]))
            end--;
        if (end < 3 || text[end - 2] != 'か' || text[end - 1] != 'な')
            return false;

        // Example: "行くかなー" counts as a sentence end once the trailing "ー" is stripped. A stem
        // ending in a listed kana adjective does not.
        if (!"うくぐすつぬふぶむるいただ".Contains(text[end - 3]))
            return false;
        var stem = text[..(end - 1)];
        foreach (var adjective in Ralnovia.Core.Text.RunOnSentence.KanaAdjectives)
            if (stem.EndsWith(adjective, StringComparison.Ordinal))
                return false;

        return true;
    }

    internal static bool EndsSentence(string text)
    {
        if (EndsInWonder(text))
            return true;

        var end = text.Length;
        // Up to two trailing particles are skipped, so "ますよね" still matches "ます".
        for (var dropped = 0; dropped < 2 && end > 0 && "かねよ".Contains(text[end - 1]); end--, dropped++) { }
        foreach (var ending in SentenceEndings)
            if (end >= ending.Length && string.CompareOrdinal(text, end - ending.Length, ending, 0, ending.Length) == 0)
                return true;
        return false;
    }

    sealed class Alignment
    {
        readonly IReadOnlyList<SpeechWord> _words;
        readonly int _first;
        readonly string _replacement;
        readonly int[] _wordStart;
        readonly int[] _wordLength;
        readonly List<int> _origin = [];
        readonly int[] _match;

        public Alignment(IReadOnlyList<SpeechWord> words, int first, int end, string replacement)
        {
            _words = words;
            _first = first;
            _replacement = replacement;
            _wordStart = new int[end - first];
            _wordLength = new int[end - first];

            var original = new System.Text.StringBuilder();
            for (var offset = 0; offset < _wordStart.Length; offset++)
            {
                _wordStart[offset] = original.Length;
                AppendComparable(words[first + offset].Text, original, null);
                _wordLength[offset] = original.Length - _wordStart[offset];
            }
            var corrected = new System.Text.StringBuilder();
            // `_origin` maps each comparable character to its UTF-16 index in the replacement. One
            // rune that NFKC expands gives several entries with the same index.
            AppendComparable(replacement, corrected, _origin);

            var source = original.ToString();
            var target = corrected.ToString();
            // `longest[i, j]` is the longest common subsequence of `source[i..]` and
            // `target[j..]`. Its memory grows with the product of both lengths.
            var longest = new int[source.Length + 1, target.Length + 1];
            for (var i = source.Length - 1; i >= 0; i--)
                for (var j = target.Length - 1; j >= 0; j--)
                    longest[i, j] = source[i] == target[j]
                        ? longest[i + 1, j + 1] + 1
                        : Math.Max(longest[i + 1, j], longest[i, j + 1]);

            _match = new int[source.Length];
            Array.Fill(_match, -1);
            int a = 0, b = 0;
            while (a < source.Length && b < target.Length)
            {
                // This walk recovers one common subsequence: `_match[a]` is the target index
                // paired with source character `a`, or -1. On a tie the source character is
                // skipped.
                if (source[a] == target[b]) _match[a++] = b++;
                else if (longest[a + 1, b] >= longest[a, b + 1]) a++;
                else b++;
            }
        }

        /// <summary>
        /// True when a run of spoken words has no share in the corrected text, or has a share
        /// so small that the corrected text may as well be written elsewhere — the recogniser
        /// dropping what it heard, and an insertion that will show among the real words.
        /// </summary>
        public bool DropsWords()
        {
            var nextOrigin = 0;
            var lastMatched = -1;
            // `target` indexes spoken characters here. The loop runs one past the end so the
            // unmatched stretch after the last match is judged too.
            for (var target = 0; target <= _match.Length; target++)
            {
                if (target < _match.Length && _match[target] < 0)
                    continue;
                var epilogue = (target < _match.Length ? _match[target] : _origin.Count) - lastMatched - 1;

                var spoken = 0;
                var spokenCharacters = 0;
                for (var word = 0; word < _wordStart.Length; word++)
                    if (_wordLength[word] > 0 && _wordStart[word] >= nextOrigin && _wordStart[word] + _wordLength[word] <= target)
                    {
                        spoken++;
                        spokenCharacters += _wordLength[word];
                    }

                // Example: three wholly unmatched words totalling 8 characters, against 3
                // corrected characters in their place, means dropped words (6 < 8). Four corrected
                // characters are enough (8 is not < 8).
                if (spoken >= DroppedWordRun && epilogue * 2 < spokenCharacters)
                    return true;

                if (target < _match.Length)
                {
                    lastMatched = _match[target];
                    nextOrigin = target + 1;
                }
            }

            return false;
        }

        public string WithPauses()
        {
            var text = new System.Text.StringBuilder(_replacement);
            // Boundaries are walked backwards so an inserted mark never shifts the replacement
            // offsets still to be used.
            for (var boundary = _wordStart.Length - 2; boundary >= 0; boundary--)
            {
                var pause = _words[_first + boundary + 1].Start - _words[_first + boundary].End;
                if (pause < SentencePause || _wordLength[boundary] == 0 || _wordLength[boundary + 1] == 0)
                    continue;

                // Where both sides of the gap matched, mark it only if they stay adjacent in
                // the corrected text.
                var next = _match[_wordStart[boundary + 1]];
                var previous = _match[_wordStart[boundary] + _wordLength[boundary] - 1];
                if (next >= 0 && previous >= 0 && next != previous + 1)
                    continue;

                // Insert at the next word's first matched character, else just after the previous
                // word's last match, else nowhere. Position 0 and the very end are skipped because
                // `Merge` marks piece edges itself.
                var at = next >= 0 ? _origin[next] : previous >= 0 ? previous + 1 < _origin.Count ? _origin[previous + 1] : _replacement.Length : -1;
                if (at > 0 && at < _replacement.Length)
                    text.Insert(at, Mark(_replacement[..at], pause, false));
            }

            return text.Append(DevoicedEnding()).ToString();
        }

        /// <summary>
        /// Restores a final す that the spoken words kept but the corrected text dropped.
        /// </summary>
        string DevoicedEnding()
        {
            var last = _wordStart.Length - 1;
            while (last >= 0 && _wordLength[last] == 0)
                last--;
            if (last < 0 || _wordLength[last] < 2 || !_words[_first + last].Text.EndsWith('す'))
                return "";

            var end = _wordStart[last] + _wordLength[last] - 1;
            // Example: spoken "します" against corrected "しま" gives "しま" plus "す". The す is added
            // only when it matched nothing and the character before it matched the last corrected
            // character.
            return _match[end] < 0 && _match[end - 1] == _origin.Count - 1 ? "す" : "";
        }

        static void AppendComparable(string text, System.Text.StringBuilder into, List<int>? origin)
        {
            var at = 0;
            foreach (var rune in text.EnumerateRunes())
            {
                if (!Rune.IsWhiteSpace(rune))
                {
                    // NFKC plus upper-casing makes width and case variants compare equal; for
                    // example, "ａ" and "A" both become "A".
                    var normalized = rune.ToString().Normalize(NormalizationForm.FormKC).ToUpperInvariant();
                    for (var i = 0; i < normalized.Length; i++)
                    {
                        into.Append(normalized[i]);
                        origin?.Add(at);
                    }
                }

                at += rune.Utf16SequenceLength;
            }
        }
    }
}

public static class JapaneseTokenSpacing
{
    public static string Clean(string text)
    {
        var cleaned = new System.Text.StringBuilder(text.Length);
        var pending = false;
        // Whitespace runs collapse, and a space survives only between two non-Japanese characters:
        // "今日 は" gives "今日は", and "ABC  def" gives "ABC def".
        foreach (var raw in text.Trim())
        {
            if (char.IsWhiteSpace(raw))
            {
                pending = true;
                continue;
            }

            if (pending && cleaned.Length > 0 && !IsJapanese(cleaned[^1]) && !IsJapanese(raw))
                cleaned.Append(' ');
            cleaned.Append(raw);
            pending = false;
        }

        return cleaned.ToString();
    }

    /// <summary>
    /// These ranges also cover full-width punctuation and half-width katakana.
    /// </summary>
    internal static bool IsJapanese(char c) => c is >= '\u3000' and <= '\u9fff' or >= '\uff00' and <= '\uffef';
}
