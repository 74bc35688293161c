using System;

namespace Ralnovia.Core.Seams;

/// <summary>
/// OS clipboard and keystroke facilities used for pasting: snapshot and
/// restore of the clipboard, writing text, the clipboard change count, and
/// posting paste and return keystrokes.
/// </summary>
public interface IPasteSink
{
    /// <summary>
    /// The snapshot is opaque and may be null, so pass it back unchanged to RestoreSnapshot.
    /// </summary>
    object? SnapshotClipboard();
    void ClipboardTurn(Action turn);
    bool WriteClipboard(string text);
    long ChangeCount();
    void RestoreSnapshot(object? snapshot);
    bool PostPaste();
    bool PostReturn(bool shift);
    void Settle();
}
