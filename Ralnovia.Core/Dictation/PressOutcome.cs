namespace Ralnovia.Core.Dictation;

/// <summary>
/// What a recording press resolves to.
/// </summary>
public enum PressOutcome
{
    /// <summary>
    /// Start is value 0, so a default PressOutcome means Start.
    /// </summary>
    Start,
    Stop,
    Busy,
}
