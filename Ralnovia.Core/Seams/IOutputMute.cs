namespace Ralnovia.Core.Seams;

/// <summary>
/// Mutes audio output while capture runs and restores it afterwards.
/// </summary>
public interface IOutputMute
{
    /// <summary>
    /// Engage and Restore pair up, so call Restore once capture stops, including after failure.
    /// </summary>
    void Engage();

    void Restore();
}
