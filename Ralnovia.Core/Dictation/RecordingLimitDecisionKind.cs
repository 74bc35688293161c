namespace Ralnovia.Core.Dictation;

/// <summary>
/// What the recording-limit check decides.
/// </summary>
public enum RecordingLimitDecisionKind
{
    /// <summary>
    /// HardStopDisabled is value 0, so default means no hard stop.
    /// </summary>
    HardStopDisabled,
    StopNow,
    Reschedule,
}
