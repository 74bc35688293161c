namespace Ralnovia.Core.Keys;

/// <summary>
/// Platform-neutral modifier set for a hotkey combo. Left/right
/// distinctions live in ModifierKey.
/// </summary>
[System.Flags]
public enum KeyModifiers
{
    None = 0,
    /// <summary>
    /// Single bits combine without collision: Control | Shift = 6, and all four together = 15.
    /// </summary>
    Alt = 1 << 0,
    Control = 1 << 1,
    Shift = 1 << 2,
    Win = 1 << 3,
}
