using System.ComponentModel;
using System.Runtime.InteropServices;
using Ralnovia.Core.Keys;
using Ralnovia.Core.Logging;
using Ralnovia.Core.Seams;
using Ralnovia.Platform.Interop;

namespace Ralnovia.Platform.Input;

// The one thread every global key and the clipboard history start from: a message-only window
// that owns the RegisterHotKey keys and hears WM_CLIPBOARDUPDATE, and the low-level keyboard and
// mouse hooks that feed the gesture recognizer and, while a recording runs, the Enter/Esc
// interceptor (the IRecordingKeyHook of the dictation coordinator). Everything here runs on
// that thread; its events must return at once, since Windows drops a hook that keeps input
// waiting.
[UnverifiedOnWindows("K1")]
public sealed class InputThread : IRecordingKeyHook, IDisposable
{
    private const string WindowClassName = "Ralnovia.InputThread";
    /// <summary>
    /// A private message for running work handed over by OnInputThread.
    /// </summary>
    private const uint WmInvoke = Win32.WmApp + 1;
    private const nuint ReleaseTimer = 1;
    private const uint ReleasePollMilliseconds = 30;
    /// <summary>
    /// The high bit of GetAsyncKeyState: the key is down right now.
    /// </summary>
    private const int KeyDownBit = 0x8000;

    private readonly RecordingKeyInterceptor _interceptor;

    // Windows calls these for as long as the window and hooks live: kept in fields so the
    // collector leaves them alone.
    private readonly Win32.WindowProcedure _windowProcedure;
    private readonly Win32.HookProcedure _keyboardProcedure;
    private readonly Win32.HookProcedure _mouseProcedure;

    private readonly object _invokeGate = new();
    private Action? _pending;
    private Thread? _thread;
    private int _startError;
    private nint _instance;
    private nint _window;
    private nint _keyboardHook;
    private nint _mouseHook;
    private bool _listening;
    private volatile bool _armed;
    private IReadOnlyList<HotkeyRegistration> _registered = [];

    // held combos that watch their release: id to the combo's virtual key
    private readonly Dictionary<int, int> _held = new();

    // the physical modifiers down, one bit per ModifierKey, so only edges are reported
    private int _modifiersDown;

    public event Action? ClipboardChanged;
    public event Action<int>? HotkeyPressed;
    public event Action<int>? HotkeyReleased;
    public event Action<ModifierKey, bool>? ModifierEdge;
    public event Action? OtherKeyDown;
    public event Action? PointerEvent;
    public event Action<RecordingKeyAction>? RecordingKey;

    public InputThread(RecordingKeyInterceptor interceptor)
    {
        _interceptor = interceptor;
        _windowProcedure = WindowProcedure;
        _keyboardProcedure = KeyboardProcedure;
        _mouseProcedure = MouseProcedure;
    }

    public nint WindowHandle => _window;

    // Returns once the message window exists.
    public void Start()
    {
        if (_thread != null) return;
        using var ready = new ManualResetEventSlim();
        // Background, so the thread never keeps the process alive.
        _thread = new Thread(() => Run(ready)) { IsBackground = true, Name = "ralnovia input" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // ready is set in a finally block, so this wait always ends. A failed setup is then seen
        // as a zero window and thrown with the error recorded by Run.
        ready.Wait();
        if (_window == nint.Zero)
            throw new Win32Exception(_startError, "the input thread's message window could not be created");
    }

    private void Run(ManualResetEventSlim ready)
    {
        try
        {
            _instance = NativeMethods.GetModuleHandleW(null);
            var windowClass = new Win32.WindowClassEx
            {
                Size = (uint)Marshal.SizeOf<Win32.WindowClassEx>(),
                WindowProcedure = _windowProcedure,
                Instance = _instance,
                ClassName = WindowClassName,
            };
            // A class already registered in this process is accepted and reused.
            if (NativeMethods.RegisterClassExW(ref windowClass) == 0
                && Marshal.GetLastPInvokeError() != Win32.ErrorClassAlreadyExists)
            {
                _startError = Marshal.GetLastPInvokeError();
                return;
            }

            // HWND_MESSAGE makes a message-only window: never shown, it only receives messages
            // sent to it.
            _window = NativeMethods.CreateWindowExW(0, WindowClassName, "", 0, 0, 0, 0, 0,
                Win32.HwndMessage, nint.Zero, _instance, nint.Zero);
            if (_window == nint.Zero)
            {
                _startError = Marshal.GetLastPInvokeError();
                return;
            }

            // A missing hook is logged, not fatal: the registered keys and the clipboard still
            // work, only the gestures and the Enter/Esc interception go quiet.
            _keyboardHook = NativeMethods.SetWindowsHookExW(Win32.WhKeyboardLl, _keyboardProcedure, _instance, 0);
            if (_keyboardHook == nint.Zero)
                Log.Warn($"the keyboard hook could not be installed: error {Marshal.GetLastPInvokeError()}");
            _mouseHook = NativeMethods.SetWindowsHookExW(Win32.WhMouseLl, _mouseProcedure, _instance, 0);
            if (_mouseHook == nint.Zero)
                Log.Warn($"the mouse hook could not be installed: error {Marshal.GetLastPInvokeError()}");
        }
        finally
        {
            ready.Set();
        }

        // GetMessage returns 0 on WM_QUIT and -1 on error; both end the loop.
        while (NativeMethods.GetMessageW(out var message, nint.Zero, 0, 0) > 0)
        {
            NativeMethods.TranslateMessage(ref message);
            NativeMethods.DispatchMessageW(ref message);
        }

        // Hooks are removed on the thread that installed them, after the loop has stopped.
        if (_keyboardHook != nint.Zero) NativeMethods.UnhookWindowsHookEx(_keyboardHook);
        if (_mouseHook != nint.Zero) NativeMethods.UnhookWindowsHookEx(_mouseHook);
        _keyboardHook = _mouseHook = nint.Zero;
        _window = nint.Zero;
        NativeMethods.UnregisterClassW(WindowClassName, _instance);
    }

    public void StartClipboardListener() => OnInputThread(() =>
    {
        if (_listening) return;
        _listening = NativeMethods.AddClipboardFormatListener(_window);
        if (!_listening)
            Log.Warn($"AddClipboardFormatListener failed: error {Marshal.GetLastPInvokeError()}");
    });

    // Replaces every registered key with these (none suspends them all) and returns the ones
    // RegisterHotKey refused.
    public IReadOnlyList<HotkeyFailure> SetHotkeys(IReadOnlyList<HotkeyRegistration> registrations)
    {
        IReadOnlyList<HotkeyFailure>? failures = null;
        OnInputThread(() => failures = Register(registrations));
        // Null means the work never ran because the window was gone. Every registration is then
        // reported as failed with an invalid window handle.
        return failures ?? registrations
            .Select(registration => new HotkeyFailure(registration, Win32.ErrorInvalidWindowHandle))
            .ToList();
    }

    private List<HotkeyFailure> Register(IReadOnlyList<HotkeyRegistration> registrations)
    {
        // Every previous key is released first, so ids reused across calls cannot clash and an
        // unchanged key is simply registered again.
        foreach (var registration in _registered) NativeMethods.UnregisterHotKey(_window, registration.Id);
        var registered = new List<HotkeyRegistration>();
        var failures = new List<HotkeyFailure>();
        foreach (var registration in registrations)
        {
            // With MOD_NOREPEAT, a key held down sends one WM_HOTKEY, not a stream.
            if (NativeMethods.RegisterHotKey(_window, registration.Id,
                    Modifiers(registration.Combo.Modifiers) | Win32.ModNoRepeat,
                    (uint)registration.Combo.VirtualKey))
                registered.Add(registration);
            else
                failures.Add(new HotkeyFailure(registration, Marshal.GetLastPInvokeError()));
        }
        // Only the accepted keys are kept, so later unregistration covers exactly those.
        _registered = registered;
        return failures;
    }

    private static uint Modifiers(KeyModifiers modifiers)
    {
        uint result = 0;
        if ((modifiers & KeyModifiers.Alt) != 0) result |= Win32.ModAlt;
        if ((modifiers & KeyModifiers.Control) != 0) result |= Win32.ModControl;
        if ((modifiers & KeyModifiers.Shift) != 0) result |= Win32.ModShift;
        if ((modifiers & KeyModifiers.Win) != 0) result |= Win32.ModWin;
        return result;
    }

    // Runs the work on the input thread and waits for it; SendMessage does nothing once the
    // window is gone.
    private void OnInputThread(Action work)
    {
        // On the input thread itself the work runs directly, without taking the gate or sending a
        // message.
        if (Thread.CurrentThread == _thread)
        {
            work();
            return;
        }
        // The gate allows one pending work at a time. SendMessage returns only after the window
        // procedure has run it, so clearing _pending afterwards cannot lose work.
        lock (_invokeGate)
        {
            _pending = work;
            try
            {
                if (_window != nint.Zero) NativeMethods.SendMessageW(_window, WmInvoke, nint.Zero, nint.Zero);
            }
            finally
            {
                _pending = null;
            }
        }
    }

    // Called under the coordinator's lock: flags only, nothing that waits.
    public void Arm()
    {
        // The interceptor learns of the recording before the hook sees _armed; on Disarm the flag
        // drops first. The hook never sees armed without the interceptor ready.
        _interceptor.RecordingBegan();
        _armed = true;
    }

    public void Disarm()
    {
        _armed = false;
        _interceptor.RecordingEnded();
    }

    private nint WindowProcedure(nint window, uint message, nint wParam, nint lParam)
    {
        try
        {
            switch (message)
            {
                case Win32.WmHotkey:
                    // wParam carries the registration id.
                    OnHotkey((int)wParam);
                    return nint.Zero;
                case Win32.WmTimer when (nuint)wParam == ReleaseTimer:
                    WatchReleases();
                    return nint.Zero;
                case Win32.WmClipboardUpdate:
                    ClipboardChanged?.Invoke();
                    return nint.Zero;
                case WmInvoke:
                    _pending?.Invoke();
                    return nint.Zero;
                // Keys and the listener are released while the window still exists. The quit
                // message then ends the loop in Run.
                case Win32.WmDestroy:
                    foreach (var registration in _registered) NativeMethods.UnregisterHotKey(window, registration.Id);
                    _registered = [];
                    if (_listening) NativeMethods.RemoveClipboardFormatListener(window);
                    _listening = false;
                    NativeMethods.KillTimer(window, ReleaseTimer);
                    NativeMethods.PostQuitMessage(0);
                    return nint.Zero;
            }
        }
        catch (Exception e)
        {
            // No exception may leave the window procedure into native code; it is logged and the
            // message counted as handled.
            Log.Error($"input thread: message {message:x}: {e.GetType().Name}: {e.Message}");
            return nint.Zero;
        }
        return NativeMethods.DefWindowProcW(window, message, wParam, lParam);
    }

    private void OnHotkey(int id)
    {
        var registration = _registered.FirstOrDefault(candidate => candidate.Id == id);
        if (registration is { WatchRelease: true })
        {
            // MOD_NOREPEAT leaves no repeats; a second press before the release is not a new one.
            if (!_held.TryAdd(id, registration.Combo.VirtualKey)) return;
            // Setting the same timer id again only resets it, so one timer polls every held combo.
            NativeMethods.SetTimer(_window, ReleaseTimer, ReleasePollMilliseconds, nint.Zero);
        }
        HotkeyPressed?.Invoke(id);
    }

    // A held combo is released once its key is up; the timer stops with the last one.
    private void WatchReleases()
    {
        // A copy, since entries are removed during the loop.
        foreach (var (id, virtualKey) in _held.ToArray())
        {
            // Still down: looked at again on the next tick, 30 ms later.
            if ((NativeMethods.GetAsyncKeyState(virtualKey) & KeyDownBit) != 0) continue;
            _held.Remove(id);
            HotkeyReleased?.Invoke(id);
        }
        if (_held.Count == 0) NativeMethods.KillTimer(_window, ReleaseTimer);
    }

    private nint KeyboardProcedure(int code, nint wParam, nint lParam)
    {
        // Only HC_ACTION may be acted on; other codes pass straight on.
        if (code == Win32.HcAction)
        {
            try
            {
                if (OnKey((uint)wParam, Marshal.PtrToStructure<Win32.KeyboardHookInfo>(lParam)))
                    return 1;
            }
            catch (Exception e)
            {
                Log.Error($"keyboard hook: {e.GetType().Name}: {e.Message}");
            }
        }
        return NativeMethods.CallNextHookEx(_keyboardHook, code, wParam, lParam);
    }

    // True when the key is to be swallowed.
    private bool OnKey(uint message, Win32.KeyboardHookInfo info)
    {
        var isDown = message is Win32.WmKeyDown or Win32.WmSysKeyDown;
        var virtualKey = (int)info.VirtualKey;
        // Only input that is both injected and carries our marker is ours. Other apps' injected
        // keys count as the user's.
        var injectedByUs = (info.Flags & Win32.LlkhfInjected) != 0
            && info.ExtraInfo == KeyboardSynthesis.InjectedMarker;

        // The gestures hear the user's keys, not the app's own paste or typing.
        if (!injectedByUs)
        {
            if (ModifierOf(virtualKey) is { } modifier) Edge(modifier, isDown);
            else if (isDown) OtherKeyDown?.Invoke();
        }

        // Enter and Esc go to the interceptor while armed, and after that until the up of a
        // key it swallowed.
        if (virtualKey is not (RecordingKeyInterceptor.VkReturn or RecordingKeyInterceptor.VkEscape)
            || !(_armed || _interceptor.OwesKeyUp))
            return false;
        var decision = _interceptor.Handle(virtualKey, isDown, injectedByUs, ModifierHeld());
        if (decision.Action != RecordingKeyAction.None) RecordingKey?.Invoke(decision.Action);
        return decision.Swallow;
    }

    private void Edge(ModifierKey modifier, bool isDown)
    {
        // One bit per ModifierKey value: value 3 is bit 8.
        var bit = 1 << (int)modifier;
        // Auto-repeat sends down after down for a held key, and only the first one changes the bit
        // and is reported.
        if (((_modifiersDown & bit) != 0) == isDown) return;   // auto-repeat
        _modifiersDown = isDown ? _modifiersDown | bit : _modifiersDown & ~bit;
        ModifierEdge?.Invoke(modifier, isDown);
    }

    // Ctrl, Shift, Alt or a Windows key held with Enter/Esc makes another shortcut of it.
    private static bool ModifierHeld() =>
        (NativeMethods.GetAsyncKeyState(Win32.VkControl) & KeyDownBit) != 0
        || (NativeMethods.GetAsyncKeyState(Win32.VkShift) & KeyDownBit) != 0
        || (NativeMethods.GetAsyncKeyState(Win32.VkMenu) & KeyDownBit) != 0
        || (NativeMethods.GetAsyncKeyState(Win32.VkLWin) & KeyDownBit) != 0
        || (NativeMethods.GetAsyncKeyState(Win32.VkRWin) & KeyDownBit) != 0;

    // The low-level hook reports the sided keys; the plain ones come only from injected input.
    private static ModifierKey? ModifierOf(int virtualKey) => virtualKey switch
    {
        Win32.VkLControl or Win32.VkControl => ModifierKey.LeftCtrl,
        Win32.VkRControl => ModifierKey.RightCtrl,
        Win32.VkLShift or Win32.VkShift => ModifierKey.LeftShift,
        Win32.VkRShift => ModifierKey.RightShift,
        Win32.VkLMenu or Win32.VkMenu => ModifierKey.LeftAlt,
        Win32.VkRMenu => ModifierKey.RightAlt,
        Win32.VkLWin => ModifierKey.LeftWin,
        Win32.VkRWin => ModifierKey.RightWin,
        _ => null,
    };

    // Button and wheel messages; moves are not input the gestures care about.
    private nint MouseProcedure(int code, nint wParam, nint lParam)
    {
        // The hook returns straight to Windows after raising the event; the event itself is never
        // waited on here.
        if (code == Win32.HcAction && (uint)wParam != Win32.WmMouseMove)
        {
            try
            {
                PointerEvent?.Invoke();
            }
            catch (Exception e)
            {
                Log.Error($"mouse hook: {e.GetType().Name}: {e.Message}");
            }
        }
        return NativeMethods.CallNextHookEx(_mouseHook, code, wParam, lParam);
    }

    // Closing the window unregisters the keys and the listener and ends the loop; the thread
    // then takes the hooks off.
    public void Dispose()
    {
        var thread = _thread;
        if (thread == null) return;
        // Posted, not sent, so Dispose never waits on the window procedure. DefWindowProc turns
        // WM_CLOSE into destroying the window, which runs the WM_DESTROY cleanup.
        if (_window != nint.Zero) NativeMethods.PostMessageW(_window, Win32.WmClose, nint.Zero, nint.Zero);
        // Joining from the input thread itself would never return. Elsewhere the wait is capped at
        // two seconds.
        if (thread != Thread.CurrentThread) thread.Join(TimeSpan.FromSeconds(2));
    }
}
