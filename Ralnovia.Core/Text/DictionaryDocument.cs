using System.Text;

namespace Ralnovia.Core.Text;

/// <summary>
/// A user dictionary, held in the shape the TSV file keeps it. <c>correct TAB misheard TAB
/// enabled</c>, one entry per line, with the enabled column omitted while it is <c>"1"</c> and
/// written as <c>"0"</c> when it is not. The two-column and one-column shapes stay readable, so
/// no dictionary anyone has saved is rewritten or needs migrating.
///
/// Parsing is total. Blank lines, section markers, a UTF-8 BOM, CR or CRLF line ends and a
/// missing final newline are absorbed on the way in and never materialised on the way back out.
/// </summary>
public sealed class DictionaryDocument
{
    /// <summary>The first version of the shipped starting list.</summary>
    public const int FirstDefaultsVersion = 1;

    /// <summary>
    /// Both lists are stored as given.
    /// </summary>
    public DictionaryDocument(
        IReadOnlyList<string> comments, IReadOnlyList<DictionaryEntry> entries)
    {
        Comments = comments;
        Entries = entries;
    }

    public static DictionaryDocument Empty { get; } =
        new(Array.Empty<string>(), Array.Empty<DictionaryEntry>());

    /// <summary>Reads a dictionary file's contents. Comments are kept in order, except section
    /// markers; each other non-blank line becomes an entry unless both its first columns are blank.</summary>
    public static DictionaryDocument Parse(string contents)
    {
        var comments = new List<string>();
        var entries = new List<DictionaryEntry>();
        var text = contents;
        // Only a leading BOM is removed; one elsewhere stays part of the text.
        if (text.StartsWith("\uFEFF", StringComparison.Ordinal))
        {
            text = text[1..];
        }
        // CRLF is replaced before lone CR so each CRLF becomes one line break. Blank lines this
        // produces are skipped below.
        var lines = text
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace("\r", "\n", StringComparison.Ordinal)
            .Split('\n');
        foreach (var line in lines)
        {
            var trimmed = Graphemes.TrimHorizontal(line);
            if (trimmed.Length == 0)
            {
                continue;
            }
            // A comment is recognised after trimming, so an indented # line is still a comment.
            // Section markers are dropped here and so are never written back.
            if (trimmed.StartsWith('#'))
            {
                if (NumberAfterKey(SectionMarkerKey, trimmed) is null)
                {
                    comments.Add(trimmed);
                }
                continue;
            }
            // Split from the untrimmed line so a leading tab still marks an empty first column.
            // Columns after the third are ignored.
            var columns = line.Split('\t').Select(Graphemes.TrimHorizontal).ToArray();
            var correct = columns[0];
            var misheard = columns.Length > 1 ? columns[1] : "";
            var enabled = columns.Length > 2 ? columns[2] : "";
            // A row whose first two columns are both blank is dropped even if it has an enabled
            // column.
            if (correct.Length != 0 || misheard.Length != 0)
            {
                // Only an exact "0" disables. A blank, "1" or any other text leaves the entry
                // enabled.
                entries.Add(new DictionaryEntry(correct, misheard, enabled != "0"));
            }
        }
        return new DictionaryDocument(comments, entries);
    }

    /// <summary>Comments pass through untouched and keep their order, so a user's own
    /// <c>#</c> notes survive every save. Everything that is not a comment is an entry slot.</summary>
    public IReadOnlyList<string> Comments { get; }

    public IReadOnlyList<DictionaryEntry> Entries { get; }

    /// <summary>The version of the shipped starting list this document has seen, read from the
    /// <c>defaults-version:</c> marker Ralnovia writes into the header of the file it creates.
    /// Null means no marker — before this shipped, which is what sorts an upgraded user into the
    /// merged arm. When several markers are present, the last one counts.</summary>
    public int? DefaultsVersion
    {
        get
        {
            int? version = null;
            // Every marker is scanned so the last one wins. For "# defaults-version: 1" then "#
            // defaults-version: 2", the result is 2.
            foreach (var comment in Comments)
            {
                if (NumberAfterKey(VersionMarkerKey, comment) is { } found)
                {
                    version = found;
                }
            }
            return version;
        }
    }

    private const string VersionMarkerKey = "defaults-version:";
    private const string SectionMarkerKey = "since:";

    /// <summary>Parses a <c>key N</c> integer out of a comment, case-insensitively, tolerating
    /// spaces and tabs after the <c>#</c>; null when the comment is not that marker.</summary>
    private static int? NumberAfterKey(string key, string comment)
    {
        if (!comment.StartsWith('#'))
        {
            return null;
        }
        // Case is ignored on the key. "#  Defaults-Version:\t3" still yields 3.
        var body = comment[1..].TrimStart(' ', '\t');
        if (!body.StartsWith(key, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var digits = body[key.Length..].TrimStart(' ', '\t');
        int count = 0;
        while (count < digits.Length && char.IsDigit(digits[count]))
        {
            count++;
        }
        // Text after the digits is ignored, so "# since: 12 notes" yields 12. A digit run too
        // large for int yields null.
        return count > 0 && int.TryParse(digits[..count], out var value) ? value : (int?)null;
    }

    /// <summary>The whole file this document reads and writes. Comments pass through untouched
    /// and come first; an empty row is a render slot and is never written back.
    /// Every surviving line ends in <c>LF</c>, including the last, which is what the file has always
    /// carried. The enabled column is omitted while it is <c>"1"</c>, so a file nobody has touched
    /// since it was created keeps its two-column shape rather than growing a third one.</summary>
    public string Serialized()
    {
        var result = new StringBuilder();
        // Comments are written before all entries, so any interleaving from the original file is
        // not kept.
        var lines = new List<string>(Comments);
        foreach (var entry in Entries)
        {
            // Empty entries are render slots and are never written.
            if (!entry.IsEmpty)
            {
                var row = entry.Correct + "\t" + entry.Misheard;
                lines.Add(entry.Enabled ? row : row + "\t0");
            }
        }
        result.Append(string.Join("\n", lines));
        // A final LF is added only when there is at least one line, so an empty document writes
        // nothing.
        if (lines.Count > 0) result.Append('\n');
        return result.ToString();
    }

    /// <summary>The terms to carry on the clip so the engine hears them: enabled entries only, each
    /// once however many misheard forms map to it, plain terms first so the ones that exist only as
    /// a fix back onto speech do not crowd them out of a bounded list.</summary>
    public IReadOnlyList<string> Hints()
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var plain = new List<string>();
        var paired = new List<string>();
        foreach (var entry in Entries)
        {
            // Duplicates are detected on the canonical form, and the first entry's own spelling is
            // kept.
            if (!entry.Enabled || entry.Correct.Length == 0
                || !seen.Add(Graphemes.Canonical(entry.Correct)))
            {
                continue;
            }
            (entry.Misheard.Length == 0 ? plain : paired).Add(entry.Correct);
        }
        // Plain terms go first; terms that only correct a mishearing come after.
        plain.AddRange(paired);
        return plain;
    }

    /// <summary>What the un-<c>Scriptable</c> backends read, joined the way their prompt expects.</summary>
    public string HintText() => string.Join("、", Hints());

    /// <summary>The corrections to apply to the transcript — the entries that name something the
    /// engine mishears. An entry with nothing to replace is a term to recognise, which is what the
    /// hint is for, and contributes no rule.</summary>
    public Replacer MakeReplacer() => new(
        Entries
            .Where(entry => entry.Enabled && entry.Misheard.Length > 0)
            .Select(entry => new Replacer.Rule(entry.Misheard, entry.Correct)));
}
