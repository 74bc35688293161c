namespace Ralnovia.Core.Keys;

/// <summary>
/// The five configurable recording shortcuts, in UI order.
/// </summary>
public enum RecordSlot
{
    /// <summary>
    /// Declaration order is the UI order, so reordering changes both position and value.
    /// </summary>
    VoiceHold,
    VoiceHandsfree,
    Translate,
    VoicePlain,
    VoiceFormat,
}
