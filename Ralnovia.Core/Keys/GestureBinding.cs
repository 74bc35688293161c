namespace Ralnovia.Core.Keys;

/// <summary>
/// A recording slot bound to a single modifier: the key the gesture
/// recognizer watches and how that key acts.
/// </summary>
public readonly record struct GestureBinding(SingleKey Key, RecordPress Press, RecordSlot Slot);
