namespace Ralnovia.Core.Dictation;

/// <summary>
/// Coarse classification of an insertion: Completed is a real delivery,
/// Stopped means the operator cancelled it, and anything else is Failed.
/// </summary>
public enum InsertionOutcomeKind
{
    /// <summary>
    /// Completed is value 0, so default(InsertionOutcomeKind) reads as a delivery.
    /// </summary>
    Completed,
    Stopped,
    Failed,
}
