namespace Ralnovia.Core.Clipboard;

/// <summary>
/// Line-ending normalization — the store keeps Unix LF as the single shared
/// form; the clipboard write path re-expands to CRLF.
/// </summary>
public static class LineEndings
{
    public static string ToStore(string clipboardText) =>
        clipboardText.Replace("\r\n", "\n", StringComparison.Ordinal);

    /// <summary>
    /// Normalizing to LF first keeps an existing CRLF from doubling, e.g. "a\r\nb" stays "a\r\nb"
    /// rather than "a\r\r\nb".
    /// </summary>
    public static string ToClipboard(string storeText) =>
        ToStore(storeText).Replace("\n", "\r\n", StringComparison.Ordinal);
}
