namespace Ralnovia.Core.Clipboard;

/// <summary>
/// The five whole-text paste transforms.
/// </summary>
public enum PasteTransform
{
    /// <summary>
    /// RemoveNewlines is value 0, so it is default(PasteTransform).
    /// </summary>
    RemoveNewlines,
    Trim,
    Uppercase,
    Lowercase,
    UrlDecode,
}
