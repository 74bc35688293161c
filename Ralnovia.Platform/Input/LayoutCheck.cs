using Ralnovia.Core.Keys;
using Ralnovia.Core.Seams;
using Ralnovia.Platform.Interop;

namespace Ralnovia.Platform.Input;

// Whether a key combination types a character on the keyboard layout in use, so a default key
// that would take a character away from the user (Ctrl+Alt is AltGr on many layouts) is not
// registered.
[UnverifiedOnWindows("K1")]
public static class LayoutCheck
{
    private const byte Down = 0x80;

    public static bool ComboTypesACharacter(KeyCombo combo)
    {
        // The Windows key types nothing on any layout.
        if ((combo.Modifiers & KeyModifiers.Win) != 0) return false;

        var state = new byte[256];
        if ((combo.Modifiers & KeyModifiers.Control) != 0)
            state[Win32.VkControl] = state[Win32.VkLControl] = Down;
        if ((combo.Modifiers & KeyModifiers.Alt) != 0)
            state[Win32.VkMenu] = state[Win32.VkLMenu] = Down;
        if ((combo.Modifiers & KeyModifiers.Shift) != 0)
            state[Win32.VkShift] = state[Win32.VkLShift] = Down;

        // The layout of the window in front, the one the user types into.
        var thread = NativeMethods.GetWindowThreadProcessId(NativeMethods.GetForegroundWindow(), out _);
        var layout = NativeMethods.GetKeyboardLayout(thread);
        var virtualKey = (uint)combo.VirtualKey;
        var scan = NativeMethods.MapVirtualKeyExW(virtualKey, Win32.MapvkVkToVsc, layout);
        var buffer = new char[8];
        var count = NativeMethods.ToUnicodeEx(virtualKey, scan, state, buffer, buffer.Length,
            Win32.ToUnicodeKeepState, layout);

        // A dead key (negative) types an accent into the next character. Control characters
        // (Ctrl+V gives U+0016) type nothing.
        if (count < 0) return true;
        for (var index = 0; index < count && index < buffer.Length; index++)
            if (!char.IsControl(buffer[index])) return true;
        return false;
    }
}
