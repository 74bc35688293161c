using Ralnovia.Core.Keys;
using Ralnovia.Core.Logging;
using Ralnovia.Core.Settings;

namespace Ralnovia.Core.Dictation;

/// <summary>Turns key combinations and gestures into dictation commands.</summary>
public sealed class VoiceKeyController
{
    /// <summary>
    /// Seconds a push-to-talk combination must be held for its release to
    /// stop the recording; a shorter press latches the recording hands-free.
    /// </summary>
    public const double PushToTalkMinimumHold = 0.4;

    private readonly DictationCoordinator _coordinator;
    private readonly AppSettings _settings;
    /// <summary>
    /// Null unless the current hold press started from Idle; a release with no timestamp does
    /// nothing.
    /// </summary>
    private double? _pushToTalkPressedAt;

    /// <summary>
    /// True while a hold gesture is in flight - from <c>HoldBegan</c> until
    /// <c>HoldEnded</c> or <c>HoldInterrupted</c>.
    /// <para>
    /// A hold gesture may only stop a recording it started. Without this
    /// pairing a <c>HoldEnded</c> for a hold rejected while a <i>single-press</i>
    /// recording was running would stop that recording early; an interruption
    /// for such a hold would cancel it.
    /// </para>
    /// </summary>
    private bool _holdGestureActive;

    public VoiceKeyController(DictationCoordinator coordinator, AppSettings settings)
    {
        _coordinator = coordinator;
        _settings = settings;
    }

    /// <summary>
    /// Fires when push-to-talk latches hands-free: released sooner than
    /// <see cref="PushToTalkMinimumHold"/>, so the recording is not stopped.
    /// </summary>
    public event System.Action? Latched;

    /// <summary>The mode a slot records in, given the finish setting.</summary>
    private DictationMode ModeOf(RecordSlot slot) => KeyBindingPlan.ModeOf(slot, _settings.Finish);

    public void ComboPressed(RecordSlot slot, double now)
    {
        Log.Info($"keys: combination for {slot}");
        var mode = ModeOf(slot);
        // Non-hold slots send a hands-free press each time, and ComboReleased ignores their
        // release.
        if (_settings.PressOf(slot) != RecordPress.Hold)
        {
            _coordinator.Press(mode, handsFree: true);
            return;
        }
        // Forward the press whatever the current state; the press is only
        // timed when it starts from idle.
        _pushToTalkPressedAt = _coordinator.Phase.Kind == DictationPhaseKind.Idle ? now : null;
        _coordinator.Press(mode, handsFree: false);
    }

    public void ComboReleased(RecordSlot slot, double now)
    {
        if (_settings.PressOf(slot) != RecordPress.Hold) return;
        if (!_pushToTalkPressedAt.HasValue) return;
        var since = _pushToTalkPressedAt.Value;
        // Cleared before the phase check so a stale timestamp can never time a later press.
        _pushToTalkPressedAt = null;
        if (_coordinator.Phase.Kind != DictationPhaseKind.Recording) return;
        // Example: released after 0.25 s, the recording latches hands-free; at 0.4 s or longer it
        // stops.
        if (now - since < PushToTalkMinimumHold)
        {
            Latched?.Invoke();
            _coordinator.BecameHandsFree();
        }
        else
        {
            _coordinator.Stop(RecordingStopReason.Manual);
        }
    }

    /// <summary>Interpret one settled gesture.</summary>
    public void Handle(GestureAction action)
    {
        Log.Info($"keys: {action.Kind} for {action.Slot}");
        switch (action.Kind)
        {
            case GestureActionKind.DoublePress:
                _coordinator.Press(ModeOf(action.Slot), handsFree: true);
                break;
            case GestureActionKind.HoldBegan:
                // Read before Press, which may move the phase away from Idle; only a hold that
                // began from Idle may later stop or cancel.
                _holdGestureActive = _coordinator.Phase.Kind == DictationPhaseKind.Idle;
                _coordinator.Press(ModeOf(action.Slot), handsFree: false);
                break;
            case GestureActionKind.Stop:
                // Same hands-free press as DoublePress; the gesture kind only changes what the log
                // line says.
                _coordinator.Press(ModeOf(action.Slot), handsFree: true);
                break;
            case GestureActionKind.HoldEnded:
                // Stop a recording only when this hold began it;
                // a release whose hold was rejected must do nothing.
                if (_holdGestureActive)
                {
                    _holdGestureActive = false;
                    // Skips the stop when the recording already ended some other way, for example
                    // by auto-stop.
                    if (_coordinator.Phase.Kind == DictationPhaseKind.Recording)
                        _coordinator.Stop(RecordingStopReason.Manual);
                }
                break;
            case GestureActionKind.HoldInterrupted:
                // Cancel the recording this hold started; the user traded the
                // hold gesture for a shortcut, so the take is dropped.
                if (_holdGestureActive)
                {
                    _holdGestureActive = false;
                    if (_coordinator.Phase.Kind == DictationPhaseKind.Recording)
                        _coordinator.Cancel();
                }
                break;
        }
    }

    public void CommitKey()
    {
        Log.Info("keys: Enter commits");
        _coordinator.Stop(RecordingStopReason.Manual);
    }

    public void CancelKey()
    {
        Log.Info("keys: Esc cancels");
        // Esc acts only while Recording; presses in Idle or Busy are logged and otherwise ignored.
        if (DictationStateMachine.CancelKeyActs(_coordinator.Phase)) _coordinator.Cancel();
    }
}
