namespace Ralnovia.Core.Keys;

/// <summary>
/// How a recording slot's key acts: held or toggled.
/// </summary>
public enum RecordPress
{
    /// <summary>
    /// Hold is value 0, so default(RecordPress) is Hold rather than Toggle.
    /// </summary>
    Hold,
    Toggle,
}
