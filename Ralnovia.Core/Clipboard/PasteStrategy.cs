namespace Ralnovia.Core.Clipboard;

/// <summary>
/// How text is delivered to the target: Normal (Ctrl+V), ShiftInsert for
/// programs whose paste is bound to Shift+Insert, Unicode as keyboard
/// events, and CopyOnly places the content for a later manual paste.
/// </summary>
public enum PasteStrategy
{
    /// <summary>
    /// Normal is value 0, so default(PasteStrategy) means Ctrl+V.
    /// </summary>
    Normal,
    ShiftInsert,
    Unicode,
    CopyOnly,
}
