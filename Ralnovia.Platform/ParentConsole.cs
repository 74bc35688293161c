using Ralnovia.Platform.Interop;

namespace Ralnovia.Platform;

/// <summary>
/// ralnovia.exe is a GUI program and has no console of its own: the verbs that answer in text
/// (--version, --help) write to the console of the shell that started them. Output that is
/// redirected keeps going where it was sent; with no parent console nothing changes.
/// </summary>
public static class ParentConsole
{
    public static void Attach() => NativeMethods.AttachConsole(Win32.AttachParentProcess);
}
