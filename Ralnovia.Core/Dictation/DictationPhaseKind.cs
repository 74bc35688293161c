namespace Ralnovia.Core.Dictation;

/// <summary>
/// The dictation phases shown to the operator.
/// </summary>
public enum DictationPhaseKind
{
    /// <summary>
    /// Idle is value 0, so an unset phase reads as Idle.
    /// </summary>
    Idle,
    Recording,
    Processing,
}
