/*
 * Implements the paste and typing output on top of WindowsClipboard and synthetic keyboard input.
 * A paste can snapshot the clipboard when the callback asks for it, write transient text, read the
 * change counter, post the keystrokes and then restore the snapshot. ClipboardTurn holds one lock
 * around a whole sequence of these calls. Keystrokes are posted only when the foreground probe
 * reports an external insertion target.
 */
using Ralnovia.Core.Seams;
using Ralnovia.Platform.Input;
using Ralnovia.Platform.Interop;

namespace Ralnovia.Platform.Clipboard;

// The IPasteSink and ITypingSink seams over the windows clipboard and synthetic input.
[UnverifiedOnWindows("I1")]
public sealed class WindowsPasteSink : IPasteSink, ITypingSink
{
    private const int SettleMilliseconds = 120;
    private const int TypingPauseMilliseconds = 3;
    private readonly WindowsClipboard _clipboard;
    private readonly IForegroundProbe _foreground;
    private readonly Func<bool> _wantsSnapshot;

    // one clipboard turn at a time across threads: the paste path and the
    // typing path are both callers.
    private readonly object _turn = new();

    public WindowsPasteSink(WindowsClipboard clipboard, IForegroundProbe foreground,
        Func<bool> wantsSnapshot)
    {
        _clipboard = clipboard;
        _foreground = foreground;
        _wantsSnapshot = wantsSnapshot;
    }

    /// <summary>
    /// A null snapshot makes RestoreSnapshot do nothing.
    /// </summary>
    public object? SnapshotClipboard() => _wantsSnapshot() ? _clipboard.Snapshot() : null;

    public void ClipboardTurn(Action turn)
    {
        lock (_turn)
        {
            turn();
        }
    }

    public bool WriteClipboard(string text) => _clipboard.WriteText(text, OwnWriteKind.Transient);

    public long ChangeCount() => _clipboard.SequenceNumber;

    public void RestoreSnapshot(object? snapshot)
    {
        // The snapshot is passed around as an object, so anything other than a list of format and
        // byte pairs is ignored.
        if (snapshot is IReadOnlyList<KeyValuePair<uint, byte[]>> formats) _clipboard.Restore(formats);
    }

    public bool PostPaste() => TargetIsExternal() && KeyboardSynthesis.PostCtrlV();

    public bool PostReturn(bool shift) => TargetIsExternal() && KeyboardSynthesis.PostReturn(shift);

    public bool PostUnicode(string chunk)
    {
        var window = NativeMethods.GetForegroundWindow();
        if (window == nint.Zero || !TargetIsExternal()) return false;
        // The foreground window is captured before typing, and the check passed along is true only
        // while that same window stays in the foreground.
        return KeyboardSynthesis.PostUnicode(chunk,
            () => NativeMethods.GetForegroundWindow() == window);
    }

    private bool TargetIsExternal() => _foreground.Current() == InsertionTargetKind.External;

    public void Settle() => Thread.Sleep(SettleMilliseconds);

    public void Pause() => Thread.Sleep(TypingPauseMilliseconds);
}
