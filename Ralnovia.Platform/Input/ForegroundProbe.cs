using System.Runtime.InteropServices;
using Ralnovia.Core.Seams;
using Ralnovia.Platform.Interop;

namespace Ralnovia.Platform.Input;

// The application of the window in front: its bare executable name (putty.exe), for the
// per-app paste strategy.
public sealed record ForegroundIdentity(string? ExecutableName);

// Classifies the window in front for paste routing (IForegroundProbe).
[UnverifiedOnWindows("F1")]
public sealed class ForegroundProbe : IForegroundProbe
{
    public InsertionTargetKind Current()
    {
        var window = NativeMethods.GetForegroundWindow();
        if (window == nint.Zero) return InsertionTargetKind.None;
        NativeMethods.GetWindowThreadProcessId(window, out var processId);
        // Zero when the window went away between the two calls.
        if (processId == 0) return InsertionTargetKind.None;
        // The own window is checked before elevation, so it never reaches the token query.
        if (processId == (uint)Environment.ProcessId) return InsertionTargetKind.OwnWindow;
        return IsElevated(processId) ? InsertionTargetKind.Elevated : InsertionTargetKind.External;
    }

    public static ForegroundIdentity? Identify()
    {
        var window = NativeMethods.GetForegroundWindow();
        if (window == nint.Zero) return null;
        NativeMethods.GetWindowThreadProcessId(window, out var processId);
        var name = ExecutableNameOf(processId);
        return name == null ? null : new ForegroundIdentity(name);
    }

    // The bare executable name of a process, or null when it cannot be read.
    internal static string? ExecutableNameOf(uint processId)
    {
        if (processId == 0) return null;
        using var process = NativeMethods.OpenProcess(Win32.ProcessQueryLimitedInformation, false, processId);
        if (process.IsInvalid) return null;
        // 1024 characters; a longer image path makes the query fail and the result null.
        var buffer = new char[1024];
        var size = (uint)buffer.Length;
        if (!NativeMethods.QueryFullProcessImageNameW(process, 0, buffer, ref size)) return null;
        // size comes back as the characters written without the terminator. "C:\Tools\putty.exe"
        // gives "putty.exe".
        return Path.GetFileName(new string(buffer, 0, (int)size));
    }

    // Keys sent from a process that is not elevated do not reach an elevated window (UIPI).
    // A process whose token this user may not even read is taken as elevated.
    private static bool IsElevated(uint processId)
    {
        // An elevated process reaches every window, so nothing counts as elevated for it.
        if (Environment.IsPrivilegedProcess) return false;
        using var process = NativeMethods.OpenProcess(Win32.ProcessQueryLimitedInformation, false, processId);
        if (process.IsInvalid)
            return Marshal.GetLastPInvokeError() == Win32.ErrorAccessDenied;
        if (!NativeMethods.OpenProcessToken(process, Win32.TokenQuery, out var token))
        {
            var error = Marshal.GetLastPInvokeError();
            // The out handle is disposed on the failure path too.
            token.Dispose();
            return error == Win32.ErrorAccessDenied;
        }
        using (token)
        {
            // A failed query counts as not elevated.
            return NativeMethods.GetTokenInformation(token, Win32.TokenElevationClass, out var elevated,
                sizeof(uint), out _) && elevated != 0;
        }
    }
}
