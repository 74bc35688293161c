namespace Ralnovia.Core.Seams;

public enum CueSound
{
    /// <summary>
    /// RecordStart is value 0, so it is the default cue value.
    /// </summary>
    RecordStart,
    RecordStop,
    SilenceStop,
    Cancel,
}

/// <summary>
/// Recording start/stop/silence-stop/cancel cues.
/// </summary>
public interface ICuePlayer
{
    void Play(CueSound cue);
}
