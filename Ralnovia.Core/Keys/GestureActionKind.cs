namespace Ralnovia.Core.Keys;

/// <summary>
/// The voice-gesture actions. DoublePress is a handsfree toggle;
/// HoldBegan/HoldEnded bracket a push-to-talk hold and HoldInterrupted is
/// the other outcome of a held key. Stop is a single press that ends the
/// running recording and never starts one.
/// </summary>
public enum GestureActionKind
{
    /// <summary>
    /// Members are numbered 0 to 4 in order, and inserting one renumbers all later members.
    /// </summary>
    DoublePress,
    HoldBegan,
    HoldEnded,
    HoldInterrupted,
    Stop,
}
