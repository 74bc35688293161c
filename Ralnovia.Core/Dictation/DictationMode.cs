namespace Ralnovia.Core.Dictation;

/// <summary>
/// Three dictation modes. Fast pastes raw recognition text; Format runs a
/// formatting pass; Translate translates the recognized text.
/// </summary>
public enum DictationMode
{
    /// <summary>
    /// Fast is value 0, so default(DictationMode) pastes raw text.
    /// </summary>
    Fast,
    Format,
    Translate,
}
