namespace Ralnovia.Core.Keys;

/// <summary>
/// How a finished dictation is delivered.
/// </summary>
public enum DictationFinish
{
    /// <summary>
    /// Plain is value 0, so default(DictationFinish) is Plain, not Format.
    /// </summary>
    Plain,
    Format,
}
