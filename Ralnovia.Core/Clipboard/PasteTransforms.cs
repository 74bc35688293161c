using System.Text;
using Ralnovia.Core.Text;

namespace Ralnovia.Core.Clipboard;

/// <summary>
/// One transform at paste time. <see cref="Apply"/> returns null when the
/// transform produced an empty or invalid result — the caller must paste
/// nothing. Transforms don't mutate the store.
/// </summary>
public static class PasteTransforms
{
    public static string? Apply(PasteTransform transform, string text)
    {
        // Any transform value not listed here percent-decodes.
        var result = transform switch
        {
            PasteTransform.RemoveNewlines => OneLine(text),
            PasteTransform.Trim => Graphemes.TrimWhitespace(text),
            PasteTransform.Uppercase =>
                // .NET has no locale-agnostic case mapping that yields the German "SS",
                // so normalize sharp s first, then apply culture-invariant uppercasing.
                text.Replace("ß", "SS", StringComparison.Ordinal).ToUpperInvariant(),
            PasteTransform.Lowercase => text.ToLowerInvariant(),
            _ => PercentDecode(text),
        };
        // An empty result from any transform becomes null, e.g. Trim of all-whitespace text.
        return string.IsNullOrEmpty(result) ? null : result;
    }

    /// <summary>
    /// Collapse multi-line text to one line (the fixed LF / CR / VT / FF / NEL /
    /// LS / PS set): each line is trimmed of horizontal whitespace, empty lines
    /// are dropped and the rest are joined with single spaces.
    /// </summary>
    private static string OneLine(string text)
    {
        var lines = new List<string>();
        var current = new System.Text.StringBuilder();
        foreach (var c in text)
        {
            // CRLF yields an empty segment between CR and LF, which the Where below drops.
            if (c is '\n' or '\r' or '\x0B' or '\x0C' or '\x85' or '\u2028' or '\u2029')
            {
                lines.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }
        // The last segment is kept even when the text has no trailing line break.
        lines.Add(current.ToString());
        // For example, " a \r\n\r\n b " becomes "a b".
        return string.Join(" ", lines.Select(Graphemes.TrimHorizontal).Where(l => l.Length > 0));
    }

    private static string? PercentDecode(string text)
    {
        var bytes = new List<byte>(text.Length);
        // Decoding works on UTF-8 bytes, so multi-byte escapes like "%C3%A9" come back as one
        // character.
        var raw = new UTF8Encoding(false).GetBytes(text);
        for (var i = 0; i < raw.Length; i++)
        {
            if (raw[i] != (byte)'%') { bytes.Add(raw[i]); continue; }
            // A '%' without two hex digits after it rejects the whole text, e.g. "100%" gives
            // null.
            if (i + 2 >= raw.Length || !IsHex(raw[i + 1]) || !IsHex(raw[i + 2])) return null;
            bytes.Add((byte)(HexValue(raw[i + 1]) * 16 + HexValue(raw[i + 2])));
            i += 2;
        }
        // Decoded bytes that are not valid UTF-8, e.g. "%FF", give null instead of replacement
        // characters.
        try { return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes.ToArray()); }
        catch (ArgumentException) { return null; }
    }

    private static bool IsHex(byte b) => b is >= (byte)'0' and <= (byte)'9'
                                            or >= (byte)'a' and <= (byte)'f'
                                            or >= (byte)'A' and <= (byte)'F';

    /// <summary>
    /// Precondition: IsHex(b) holds. 'F' and 'f' both give 15.
    /// </summary>
    private static int HexValue(byte b) => b switch
    {
        <= (byte)'9' => b - (byte)'0',
        < (byte)'a' => b - (byte)'A' + 10,
        _ => b - (byte)'a' + 10,
    };
}
