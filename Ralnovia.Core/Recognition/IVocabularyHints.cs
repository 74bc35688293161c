using System.Collections.Generic;

namespace Ralnovia.Core.Recognition;

/// <summary>
/// Accepts vocabulary hints that bias recognition.
/// </summary>
public interface IVocabularyHints
{
    /// <summary>
    /// Hints arrive as a read-only list, and the implementation is not meant to modify them.
    /// </summary>
    void UseHints(IReadOnlyList<string> hints);
}
