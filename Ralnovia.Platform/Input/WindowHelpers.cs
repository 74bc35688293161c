using Ralnovia.Core.Seams;
using Ralnovia.Platform.Interop;

namespace Ralnovia.Platform.Input;

// The window in front, taken before the popup shows and brought back before its auto-paste.
[UnverifiedOnWindows("F1")]
public static class WindowHelpers
{
    public static nint Foreground() => NativeMethods.GetForegroundWindow();

    // A window that showing or clicking never activates, with no taskbar or Alt+Tab entry (the HUD's).
    public static void NeverActivate(nint window) =>
        NativeMethods.SetWindowLongW(window, Win32.GwlExStyle,
            NativeMethods.GetWindowLongW(window, Win32.GwlExStyle) | Win32.WsExNoActivate | Win32.WsExToolWindow);

    // An icon handle made for the tray (GetHicon), once the tray holds its own copy.
    public static void DestroyIcon(nint icon) => NativeMethods.DestroyIcon(icon);

    // This process is in front (the popup was), so SetForegroundWindow is allowed; should it
    // still be refused, the calling thread joins the input of the window in front and tries again.
    public static void Restore(nint window)
    {
        if (window == nint.Zero || !NativeMethods.IsWindow(window)) return;
        if (NativeMethods.SetForegroundWindow(window)) return;

        var front = NativeMethods.GetWindowThreadProcessId(NativeMethods.GetForegroundWindow(), out _);
        var current = NativeMethods.GetCurrentThreadId();
        if (front == 0 || front == current || !NativeMethods.AttachThreadInput(current, front, true)) return;
        try
        {
            NativeMethods.SetForegroundWindow(window);
        }
        finally
        {
            NativeMethods.AttachThreadInput(current, front, false);
        }
    }
}
