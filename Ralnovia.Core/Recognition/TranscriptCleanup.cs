using Ralnovia.Core.Text;

namespace Ralnovia.Core.Recognition;

/// <summary>Universal post-recognition filtering. Whisper emits synthetic
/// annotations (blank audio, sound effects, music) and silence hallucinations
/// (thank-you-for-watching endings, subtitle-credit and channel-cue phrases) with
/// the same apparent confidence as real speech — a feature either ships them
/// into the focused editor or discards a genuine quiet utterance.</summary>
public static class TranscriptCleanup
{
    private static readonly string[] NoSpeechMarkers =
        { "[BLANK_AUDIO]", "[SOUND]", "[MUSIC]", "(音楽)", "(無音)" };

    /// <summary>Exact normalized forms of known decoder-silence artifacts: short,
    /// exact strings a real utterance could not plausibly be.</summary>
    private static readonly string[] ExactHallucinations =
    {
        "ご視聴ありがとうございました", "ご視聴ありがとうございます",
        "チャンネル登録をお願いします", "チャンネル登録お願いします",
        "おやすみなさい",
        "thank you for watching", "thanks for watching",
    };

    /// <summary>Normalized-prefix artifacts: text that starts with one of these
    /// is a decoder credit line.</summary>
    private static readonly string[] PrefixHallucinations =
    {
        "最後までご視聴",
    };

    private static readonly char[] HallucinationTrim = "。、!！?？.,♪「」".ToCharArray();

    public static string Process(string raw, double? durationSeconds)
    {
        // Cleanup runs before the repetition guard so the guard never sees markers. The
        // hallucination check runs last so a phrase exposed only by stripping a loop or quotes is
        // still caught, and a match yields "".
        var cleaned = WrappingQuote.Stripped(RepetitionLoop.Guarded(Clean(raw), durationSeconds));
        return IsKnownHallucination(cleaned) ? "" : cleaned;
    }

    /// <summary>Visual cleanup for partials only: per-line hallucination
    /// filtering before the usual cleanup.</summary>
    public static string Preview(string raw)
    {
        var builder = new System.Text.StringBuilder();
        // Filtering line by line lets one hallucinated or empty line drop out without losing real
        // speech on other lines. The raw line is kept and the whole text is cleaned once at the
        // end.
        foreach (var line in raw.Split('\n'))
        {
            var cleaned = Clean(line);
            if (cleaned.Length > 0 && !IsKnownHallucination(cleaned))
                builder.Append(line).Append('\n');
        }
        return Clean(builder.ToString());
    }

    /// <summary>Removes no-speech markers, trims each newline-delimited segment
    /// and joins the segments, with a space only after an ASCII letter or digit
    /// that meets another ASCII character.</summary>
    public static string Clean(string raw)
    {
        var text = raw;
        foreach (var marker in NoSpeechMarkers)
            text = text.Replace(marker, " ", StringComparison.Ordinal);
        var joined = new System.Text.StringBuilder();
        var segmentBuilder = new System.Text.StringBuilder();
        foreach (var unit in Graphemes.Split(text))
        {
            if (Graphemes.IsNewline(unit))
            {
                AppendSegment(joined, segmentBuilder);
                segmentBuilder.Clear();
            }
            else segmentBuilder.Append(unit);
        }
        AppendSegment(joined, segmentBuilder);
        return WithoutMarkerTail(Graphemes.TrimWhitespace(joined.ToString()));
    }

    /// <summary>Drops the leftover tail of a bracketed annotation at the start
    /// of the text: up to 16 ASCII letters, digits, underscores or spaces
    /// closed by ']'. Anything else leaves the text untouched.</summary>
    private static string WithoutMarkerTail(string text)
    {
        var cut = -1;
        for (var index = 0; index < text.Length && index <= 16; index++)
        {
            var ch = text[index];
            if (ch == ']') { cut = index; break; }
            // Example: "AUDIO] hello" becomes "hello". "Hello world" has no ']' within the first
            // 17 characters, so it is returned unchanged.
            if (ch == '[' || ch >= 128 || !(char.IsLetterOrDigit(ch) || ch == '_' || ch == ' ')) return text;
        }
        return cut < 0 ? text : Graphemes.TrimWhitespace(text[(cut + 1)..]);
    }

    private static void AppendSegment(System.Text.StringBuilder joined, System.Text.StringBuilder segmentBuilder)
    {
        var segment = Graphemes.TrimHorizontal(segmentBuilder.ToString());
        if (segment.Length == 0)
            return;
        // Example: "abc" then "def" gives "abc def". "abc." then "def" gives "abc.def" because '.'
        // is not a letter or digit. A Japanese character on either side never gets a space.
        if (joined.Length > 0 && NeedsSpace(joined[^1], segment[0])) joined.Append(' ');
        joined.Append(segment);
    }
    private static bool NeedsSpace(char left, char right) =>
        left < 128 && right < 128 && (char.IsLetter(left) || char.IsDigit(left));

    public static bool IsKnownHallucination(string text)
    {
        var normalized = text;
        var start = 0;
        var end = normalized.Length;
        while (start < end && IsHallucinationTrim(normalized[start])) start++;
        while (end > start && IsHallucinationTrim(normalized[end - 1])) end--;
        // Only the ends are trimmed, so "Thanks for watching!" matches but the phrase inside a
        // longer sentence does not. Lower-casing is needed to match the lower-case English
        // entries.
        normalized = normalized[start..end].ToLowerInvariant();
        // Text made only of punctuation or whitespace is not treated as a hallucination.
        if (normalized.Length == 0)
            return false;
        return ExactHallucinations.Contains(normalized) ||
            PrefixHallucinations.Any(p => normalized.StartsWith(p, StringComparison.Ordinal));
    }

    private static bool IsHallucinationTrim(char c) =>
        char.IsWhiteSpace(c) || Array.IndexOf(HallucinationTrim, c) >= 0;
}
