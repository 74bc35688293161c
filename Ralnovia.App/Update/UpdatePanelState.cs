namespace Ralnovia.App.Update;

/// <summary>What the update panel is showing.</summary>
public enum UpdatePanelState
{
    /// <summary>
    /// Hidden is the enum's default value.
    /// </summary>
    Hidden,
    Available,
    Downloading,
    Waiting,
    UpToDate,
    CheckFailed,
    UpdateFailed,
    NotInstalled,
    Completed,
}
