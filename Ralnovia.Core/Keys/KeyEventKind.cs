namespace Ralnovia.Core.Keys;

/// <summary>
/// The behaviorally distinct key events delivered to the gesture engine.
/// </summary>
public enum KeyEventKind
{
    ComboPressed,
    ComboReleased,
    ModifierEdge,
    OtherKeyDown,
    Pointer,
    CommitKey,
    CancelKey,
}

/// <summary>
/// Modifier identity including left/right.
/// </summary>
public enum ModifierKey
{
    /// <summary>
    /// Each side of a modifier is its own member here, whereas KeyModifiers folds both sides
    /// together.
    /// </summary>
    LeftCtrl,
    RightCtrl,
    LeftShift,
    RightShift,
    LeftAlt,
    RightAlt,
    LeftWin,
    RightWin,
}
