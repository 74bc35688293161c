using System.Collections.Concurrent;
using System.Diagnostics;
using Ralnovia.Core.Logging;

namespace Ralnovia.Core.Keys;

/// <summary>One observed transition received by the single input worker.</summary>
/// <param name="Kind">The class of observation.</param>
/// <param name="Time">Monotonic seconds at the OS callback boundary.</param>
/// <param name="Slot">Normal-key slot for <see cref="KeyEventKind.OtherKeyDown" />.</param>
/// <param name="Modifier">Physical key for <see cref="KeyEventKind.ModifierEdge" />.</param>
/// <param name="IsDown">Edge direction for a modifier.</param>
public readonly record struct KeyEvent(KeyEventKind Kind,
    double Time,
    RecordSlot Slot = RecordSlot.VoiceHold,
    ModifierKey Modifier = ModifierKey.LeftCtrl,
    bool IsDown = false);

/// <summary>
/// Serializes every observation into <see cref="GestureRecognizer" /> and all
/// gesture callbacks onto one owned thread. Native hook threads only copy the
/// event into this queue. Replacing the recognizer while <see cref="Run" /> is
/// active would bypass that contract.
/// </summary>
public sealed class KeyEventPump : IDisposable
{
    private readonly BlockingCollection<KeyEvent> _queue = new();
    private readonly GestureRecognizer _recognizer;
    private readonly System.Action<KeyEvent> _direct;
    private readonly System.Action<GestureAction> _gesture;
    private readonly System.Func<double> _now;
    private readonly Thread _thread;
    private readonly List<GestureAction> _actions = new();
    /// <summary>
    /// Written by SetRecording from other threads; copied into the recognizer only on the worker.
    /// </summary>
    private volatile bool _recording;

    public KeyEventPump(GestureRecognizer recognizer, System.Action<KeyEvent> direct,
        System.Action<GestureAction> gesture, System.Func<double>? now = null)
    {
        _recognizer = recognizer;
        _direct = direct;
        _gesture = gesture;
        _now = now ?? DefaultClock;
        _thread = new Thread(Run) { IsBackground = true, Name = "ralnovia-keys" };
    }

    /// <summary>Monotonic seconds from the high-resolution timestamp.</summary>
    public static double DefaultClock() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

    /// <summary>Starts the one worker thread.</summary>
    public void Start() => _thread.Start();

    /// <summary>Adds an observation while preserving native callback order.</summary>
    /// <param name="keyEvent">Event copied from an OS callback.</param>
    public void Post(KeyEvent keyEvent)
    {
        // Posting after Dispose drops the event.
        if (_queue.IsAddingCompleted) return;
        // Dispose may complete the queue between the check and the add: the event is dropped then too.
        try { _queue.Add(keyEvent); }
        catch (InvalidOperationException) { }
    }

    /// <summary>Publishes recording state to filter modifier edges without re-entering the recognizer.</summary>
    /// <param name="recording">Current dictation phase.</param>
    public void SetRecording(bool recording) => _recording = recording;

    /// <summary>
    /// Blocks on events, interrupts at the next recognizer deadline, and invokes
    /// callbacks after each action list. Exceptions are converted to diagnostics
    /// so the single worker remains alive for later key transitions.
    /// </summary>
    private void Run()
    {
        while (!_queue.IsCompleted)
        {
            // -1 waits with no timeout. Otherwise the wait is the milliseconds to the deadline
            // rounded up, so it does not wake just short of it: 0.2004 s left gives 201 ms, and a
            // passed deadline gives 0.
            var timeout = -1;
            var deadline = _recognizer.NextDeadline;
            if (deadline is not null)
                timeout = Math.Max(0, (int)Math.Ceiling((deadline.Value - _now()) * 1000d));
            // Cleared each pass so the callbacks see only the actions from this pass.
            _actions.Clear();
            KeyEvent next;
            bool got;
            try
            {
                got = _queue.TryTake(out next, timeout);
            }
            catch (InvalidOperationException)
            {
                // Treated as the end of the queue; the worker thread ends.
                break;
            }

            try
            {
                if (got)
                {
                    // Copied just before each event, so the recognizer reads the recording state
                    // only on this thread.
                    _recognizer.IsRecording = _recording;
                    Dispatch(next);
                }
                else if (deadline is not null)
                {
                    _recognizer.Tick(_now(), _actions);
                }

                // Callbacks run after the recognizer has finished the event, still on this thread.
                // An exception in one skips the rest of this list.
                foreach (var action in _actions) _gesture(action);
            }
            catch (Exception ex)
            {
                // Logged rather than rethrown so the single worker keeps handling later events.
                Log.Error($"key handling failed: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>Routes a native class to direct diagnostics or the gesture owner.</summary>
    /// <param name="keyEvent">One queued observation.</param>
    private void Dispatch(KeyEvent keyEvent)
    {
        switch (keyEvent.Kind)
        {
            case KeyEventKind.ModifierEdge:
                _recognizer.ModifierEdge(keyEvent.Modifier, keyEvent.IsDown, keyEvent.Time, _actions);
                break;
            case KeyEventKind.OtherKeyDown:
                _recognizer.OtherKeyDown(keyEvent.Time, _actions);
                break;
            case KeyEventKind.Pointer:
                _recognizer.PointerEvent(keyEvent.Time, _actions);
                break;
            // Every other kind goes to the direct callback, still on the worker thread.
            default:
                _direct(keyEvent);
                break;
        }
    }

    /// <summary>
    /// Completes the queue so the worker drains remaining items and exits.
    /// </summary>
    public void Dispose() => _queue.CompleteAdding();
}
