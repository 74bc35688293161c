namespace Ralnovia.Core.Keys;

/// <summary>
/// What a key pressed during a recording asks for.
/// </summary>
public enum RecordingKeyAction
{
    /// <summary>
    /// None is value 0, so a default action neither commits nor cancels.
    /// </summary>
    None,
    Commit,
    Cancel,
}
