namespace Ralnovia.Core.Dictation;

/// <summary>
/// Why a recording's capture actually ended.
/// </summary>
public enum RecordingStopReason
{
    /// <summary>
    /// Manual is value 0. The remaining members name automatic or forced ends.
    /// </summary>
    Manual,
    MaxDurationReached,
    SilenceAfterSpeech,
    AudioConfigurationChanged,
    AudioLimitReached,
    FileSizeLimitReached,
    ForcedStop,
}
