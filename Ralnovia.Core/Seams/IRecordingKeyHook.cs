namespace Ralnovia.Core.Seams;

/// <summary>
/// Global key hook that is armed while a recording runs.
/// </summary>
public interface IRecordingKeyHook
{
    /// <summary>
    /// Arm and Disarm bracket one recording, and the hook stays active until Disarm.
    /// </summary>
    void Arm();
    void Disarm();
}
