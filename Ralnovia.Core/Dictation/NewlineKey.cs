namespace Ralnovia.Core.Dictation;

/// <summary>
/// Which key sequence delivers a spoken line break.
/// </summary>
public enum NewlineKey
{
    /// <summary>
    /// ShiftReturn is value 0, making it the default newline sequence.
    /// </summary>
    ShiftReturn,
    Return,
    Unicode,
}
