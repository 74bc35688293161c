namespace Ralnovia.Core.Keys;

/// <summary>
/// Single-key actions: generic modifiers, or one physical side of a
/// modifier.
/// </summary>
public enum SingleKey
{
    /// <summary>
    /// Side members list right before left, and neither LeftAlt nor any Win side has a member.
    /// </summary>
    Control,
    Alt,
    Shift,
    RightCtrl,
    LeftCtrl,
    RightShift,
    LeftShift,
    RightAlt,
}
