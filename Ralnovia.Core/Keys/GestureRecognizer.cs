namespace Ralnovia.Core.Keys;

/// <summary>
/// Turns the edges of single modifier keys into voice gestures for the bound
/// slots. A toggle key gives <see cref="GestureActionKind.DoublePress" /> for two
/// taps, and <see cref="GestureActionKind.Stop" /> for one tap while recording; a
/// hold key held alone past <see cref="HoldThreshold" /> gives
/// <see cref="GestureActionKind.HoldBegan" />, then
/// <see cref="GestureActionKind.HoldEnded" /> on release or
/// <see cref="GestureActionKind.HoldInterrupted" /> when another key or the
/// pointer is used meanwhile. One key may carry a hold slot and a toggle slot at
/// once: taps and holds are then told apart by time, which is what
/// <see cref="NextDeadline" /> and <see cref="Tick" /> are for.
/// <para>
/// Everything but <see cref="SetBindings" /> runs on the one
/// <see cref="KeyEventPump" /> thread. New bindings are published as one array
/// and taken up by that thread at its next call.
/// </para>
/// </summary>
public sealed class GestureRecognizer
{
    /// <summary>
    /// Seconds a bound key must stay down alone to become a hold; a press
    /// released sooner is a tap.
    /// </summary>
    public const double HoldThreshold = 0.3;

    /// <summary>
    /// Most seconds from the first press of a double press to the second, as
    /// the default double-click time.
    /// </summary>
    public const double DoublePressInterval = 0.5;

    /// <summary>
    /// Volatile because SetBindings writes it from any thread. _applied is the pump thread's copy,
    /// and a reference change tells Settle that new bindings have arrived.
    /// </summary>
    private volatile GestureBinding[] _bindings = [];
    private GestureBinding[] _applied = [];

    // The bound key now down, when it went down, and whether it stayed alone:
    // no other key, modifier or pointer since.
    private ModifierKey? _pressed;
    private double _pressedAt;
    private bool _alone;

    // Every modifier down now, bound or not.
    private readonly HashSet<ModifierKey> _down = [];

    // The hold that began and has not ended yet.
    private GestureBinding? _holding;

    // The first tap of a double press, waiting for the second press.
    private ModifierKey? _tapped;
    private double _tappedAt;

    /// <summary>True while a dictation records: a single tap then stops it.</summary>
    public bool IsRecording { get; set; }

    /// <summary>
    /// Absolute seconds at which a pending press becomes a hold, or null when
    /// nothing waits on time.
    /// </summary>
    public double? NextDeadline =>
        _pressed is { } key && _alone && _holding is null && Find(key, RecordPress.Hold) is not null
            ? _pressedAt + HoldThreshold
            : null;

    /// <summary>Replaces the watched keys; safe from any thread.</summary>
    /// <param name="bindings">The single-key slots; empty suspends every gesture.</param>
    public void SetBindings(IEnumerable<GestureBinding> bindings) => _bindings = bindings.ToArray();

    /// <summary>One press or release of a physical modifier.</summary>
    public void ModifierEdge(ModifierKey modifier, bool isDown, double time, List<GestureAction> actions)
    {
        // Settling first lets a due hold begin and new bindings apply before this edge is judged.
        Settle(time, actions);
        // Read before this edge updates the set, so only modifiers other than this one count
        // against being alone.
        var othersDown = _down.Any(key => key != modifier);
        if (isDown) _down.Add(modifier);
        else _down.Remove(modifier);
        if (_pressed is { } pressed)
        {
            if (pressed != modifier)
            {
                // A chord (ctrl+shift) is neither a tap nor a lone hold: as with any other key, a hold begun is interrupted.
                OtherInput(time, actions);
            }
            else if (!isDown)
            {
                Released(modifier, time, actions);
            }
            // A second down of the key already down is its auto-repeat.
            return;
        }

        // An unbound modifier or a stray release drops the first tap. A double press needs two
        // presses of the same key with nothing in between.
        if (!isDown || !IsBound(modifier))
        {
            _tapped = null;
            return;
        }

        _pressed = modifier;
        _pressedAt = time;
        _alone = !othersDown;
        // The interval runs press to press: a first press at 10.0 keeps its tap for a second press
        // at 10.4 but not at 10.6.
        if (_tapped != modifier || time - _tappedAt > DoublePressInterval) _tapped = null;
    }

    /// <summary>A key that is not a modifier went down.</summary>
    public void OtherKeyDown(double time, List<GestureAction> actions) => OtherInput(time, actions);

    /// <summary>A pointer button or wheel was used.</summary>
    public void PointerEvent(double time, List<GestureAction> actions) => OtherInput(time, actions);

    /// <summary>Settles what is due by <paramref name="now" />.</summary>
    public void Tick(double now, List<GestureAction> actions) => Settle(now, actions);

    private void OtherInput(double time, List<GestureAction> actions)
    {
        Settle(time, actions);
        // Used with another key (ctrl+c) a modifier is never a tap.
        _alone = false;
        _tapped = null;
        if (_holding is { } hold)
        {
            _holding = null;
            // The interruption is reported once. Later input finds no hold.
            actions.Add(new GestureAction(GestureActionKind.HoldInterrupted, hold.Slot));
        }
    }

    private void Released(ModifierKey key, double time, List<GestureAction> actions)
    {
        _pressed = null;
        if (_holding is { } hold)
        {
            _holding = null;
            actions.Add(new GestureAction(GestureActionKind.HoldEnded, hold.Slot));
            return;
        }

        // A press that was not alone, lasted to the hold threshold, or has no toggle slot is not a
        // tap.
        if (!_alone || time - _pressedAt >= HoldThreshold || Find(key, RecordPress.Toggle) is not { } toggle)
        {
            _tapped = null;
            return;
        }

        if (IsRecording)
        {
            // Ends the running recording and leaves no first tap behind, so a
            // double press never starts the next one straight away.
            _tapped = null;
            actions.Add(new GestureAction(GestureActionKind.Stop, toggle.Slot));
        }
        else if (_tapped == key)
        {
            _tapped = null;
            actions.Add(new GestureAction(GestureActionKind.DoublePress, toggle.Slot));
        }
        else
        {
            _tapped = key;
            // The press time is stored, not the release time, so the double-press interval is
            // measured between presses.
            _tappedAt = _pressedAt;
        }
    }

    private void Settle(double now, List<GestureAction> actions)
    {
        var bindings = _bindings;
        if (!ReferenceEquals(bindings, _applied))
        {
            // A press or tap under the old keys means nothing under the new
            // ones; a hold already begun still ends with its release.
            _applied = bindings;
            if (_holding is null) _pressed = null;
            _tapped = null;
        }

        // NextDeadline is non-null only while _pressed holds a key with a hold slot. Setting
        // _holding clears the deadline, so HoldBegan is added once per press.
        if (NextDeadline is { } deadline && now >= deadline && Find(_pressed!.Value, RecordPress.Hold) is { } hold)
        {
            _holding = hold;
            // A hold cancels any pending first tap.
            _tapped = null;
            actions.Add(new GestureAction(GestureActionKind.HoldBegan, hold.Slot));
        }
    }

    private GestureBinding? Find(ModifierKey key, RecordPress press)
    {
        foreach (var binding in _applied)
            if (binding.Press == press && SingleKeys.Matches(binding.Key, key)) return binding;
        return null;
    }

    private bool IsBound(ModifierKey key) => _applied.Any(binding => SingleKeys.Matches(binding.Key, key));
}
