namespace Ralnovia.Core.Keys;

/// <summary>
/// One settled voice gesture and the recording slot it belongs to.
/// </summary>
public readonly record struct GestureAction(GestureActionKind Kind, RecordSlot Slot);
