namespace Ralnovia.Core.Keys;

/// <summary>
/// The outcome of one key transition: whether to suppress it, and the recording
/// action (<see cref="RecordingKeyAction.Commit" /> or <see cref="RecordingKeyAction.Cancel" />)
/// it newly requests, if any.
/// </summary>
public readonly record struct InterceptDecision(bool Swallow, RecordingKeyAction Action);

/// <summary>
/// Recording Enter/Escape interceptor state. Construction defaults to both arms
/// enabled until a caller applies user configuration. State is read from the
/// message loop and background OS observation threads through volatile fields.
/// </summary>
public sealed class RecordingKeyInterceptor
{
    /// <summary>Enter/Return virtual key.</summary>
    public const int VkReturn = 0x0D;

    /// <summary>Escape virtual key.</summary>
    public const int VkEscape = 0x1B;
    /// <summary>
    /// Bits of _consumed, one per intercepted key.
    /// </summary>
    private const int BitReturn = 1;
    private const int BitEscape = 2;

    // Per-key state: bit set between a SWALLOWED down and its matching up. A
    // passed-through key has no bit, so its up passes through as well.
    private int _consumed;
    /// <summary>
    /// Written from other threads through the setters and read while handling each key transition.
    /// </summary>
    private volatile bool _recording;
    private volatile bool _enterCommit = true;
    private volatile bool _escCancel = true;
    private volatile bool _hasFired;
    private volatile bool _ownUiActive;

    /// <summary>Marks whether the app's own UI is active; while it is, the keys pass through.</summary>
    public void SetOwnUiActive(bool active) => _ownUiActive = active;

    /// <summary>
    /// Sets the per-key behavior enabled. Set once at startup; read off the
    /// event thread, so plain fields plus the volatile thread ordering suffice.
    /// </summary>
    public void Configure(bool enterCommit, bool escCancel)
    {
        _enterCommit = enterCommit;
        _escCancel = escCancel;
    }

    /// <summary>Opens the window for the recording at hand and arms the intercept.</summary>
    public void RecordingBegan()
    {
        // Cleared before arming so the new recording can request its one action.
        _hasFired = false;
        _recording = true;
    }

    /// <summary>
    /// Closes the intercept window. Key-ups for bits consumed earlier are still
    /// swallowed, so the interception arms' key-ups never reach the frontmost app.
    /// </summary>
    public void RecordingEnded() => _recording = false;

    /// <summary>
    /// True while a consumed key's physical key-up is still outstanding: the
    /// owner of the event tap must keep receiving events past a disable/restart
    /// window for as long as this holds, or that key-up is lost for good.
    /// </summary>
    public bool OwesKeyUp => _consumed != 0;

    /// <summary>
    /// Decides one key transition. The caller owns event suppression policy and
    /// backend mechanics; synthetic events and foreign modifiers always pass
    /// through, and duplicate action requests are swallowed after the first
    /// press.
    /// </summary>
    /// <param name="virtualKey">Native virtual-key code.</param>
    /// <param name="isDown">True for key-down, false for key-up.</param>
    /// <param name="injectedByUs">True for synthetic key events.</param>
    /// <param name="foreignModifierDown">True when another modifier participates.</param>
    /// <returns>Whether to suppress the event and whether a commit/cancel request is new.</returns>
    public InterceptDecision Handle(int virtualKey, bool isDown,
        bool injectedByUs, bool foreignModifierDown)
    {
        var bit = virtualKey switch
        {
            VkEscape => BitEscape,
            VkReturn => BitReturn,
            _ => 0,
        };
        // Other keys and events injected by the app pass without touching any state.
        if (bit == 0 || injectedByUs) return new InterceptDecision(false, RecordingKeyAction.None);

        if (!isDown)
        {
            // Balance a swallowed down with exactly one swallowed up. The gate
            // state is irrelevant here: the down went down, the up must too.
            if ((_consumed & bit) == 0) return new InterceptDecision(false, RecordingKeyAction.None);
            _consumed &= ~bit;
            return new InterceptDecision(true, RecordingKeyAction.None);
        }

        // A key already swallowed stays swallowed until its up, even if
        // recording ended in between (auto-repeat downs included).
        if ((_consumed & bit) != 0) return new InterceptDecision(true, RecordingKeyAction.None);

        // Every condition must hold. A refused down sets no bit, so its up passes through as well.
        var fire = _recording
            && !_ownUiActive
            && (bit == BitEscape ? _escCancel : _enterCommit)
            && !foreignModifierDown;
        if (!fire) return new InterceptDecision(false, RecordingKeyAction.None);

        _consumed |= bit;
        // Only the first swallowed press of a recording requests an action. After Enter commits,
        // an Escape is still swallowed but requests no cancel.
        if (_hasFired) return new InterceptDecision(true, RecordingKeyAction.None);
        _hasFired = true;
        // Escape maps to Cancel and Enter to Commit.
        return new InterceptDecision(true, bit == BitEscape ? RecordingKeyAction.Cancel : RecordingKeyAction.Commit);
    }
}
