namespace Ralnovia.Core.Seams;

public enum InsertionTargetKind
{
    /// <summary>
    /// External is value 0, so default(InsertionTargetKind) reads as a pasteable target, not None.
    /// </summary>
    External,
    OwnWindow,
    Elevated,
    None,
}

/// <summary>
/// Classifies the window that has the operator's attention for paste
/// routing: External takes the paste; OwnWindow is one of this process's
/// own windows; Elevated is a window this user cannot safely target.
/// </summary>
public interface IForegroundProbe
{
    InsertionTargetKind Current();
}
