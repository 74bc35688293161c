using System.Runtime.InteropServices;

namespace Ralnovia.Platform.Interop;

// The constants, structures and callbacks of the input thread, the foreground probe and the
// clipboard watcher, with their values from the Windows headers.
internal static partial class Win32
{
    // window messages (winuser.h)
    public const uint WmDestroy = 0x0002;
    public const uint WmClose = 0x0010;
    public const uint WmTimer = 0x0113;
    public const uint WmHotkey = 0x0312;
    public const uint WmClipboardUpdate = 0x031D;
    public const uint WmApp = 0x8000;
    public const uint WmKeyDown = 0x0100;
    public const uint WmSysKeyDown = 0x0104;
    public const uint WmMouseMove = 0x0200;

    // the parent of a message-only window
    public static readonly nint HwndMessage = -3;

    // RegisterHotKey modifiers
    public const uint ModAlt = 0x0001;
    public const uint ModControl = 0x0002;
    public const uint ModShift = 0x0004;
    public const uint ModWin = 0x0008;
    public const uint ModNoRepeat = 0x4000;

    // low-level hooks
    public const int WhKeyboardLl = 13;
    public const int WhMouseLl = 14;
    public const int HcAction = 0;
    public const uint LlkhfInjected = 0x00000010;

    // virtual keys of the modifiers and of the recording keys
    public const ushort VkMenu = 0x12;
    public const ushort VkEscape = 0x1B;
    public const ushort VkLWin = 0x5B;
    public const ushort VkRWin = 0x5C;
    public const ushort VkLShift = 0xA0;
    public const ushort VkRShift = 0xA1;
    public const ushort VkLControl = 0xA2;
    public const ushort VkRControl = 0xA3;
    public const ushort VkLMenu = 0xA4;
    public const ushort VkRMenu = 0xA5;

    // GetWindowLong / SetWindowLong: the extended style, and the styles of a window that is
    // never activated and has no taskbar button
    public const int GwlExStyle = -20;
    public const int WsExToolWindow = 0x00000080;
    public const int WsExNoActivate = 0x08000000;

    // MapVirtualKeyEx: virtual key to scan code
    public const uint MapvkVkToVsc = 0;

    // ToUnicodeEx flag (Windows 10 1607 and later): the keyboard state, dead keys included, is
    // left as it was.
    public const uint ToUnicodeKeepState = 0x0004;

    // processes and tokens (winnt.h, winerror.h)
    public const uint ProcessQueryLimitedInformation = 0x1000;
    public const uint TokenQuery = 0x0008;
    public const int TokenElevationClass = 20;
    public const int ErrorAccessDenied = 5;
    public const int ErrorInvalidWindowHandle = 1400;
    public const int ErrorClassAlreadyExists = 1410;

    public delegate nint WindowProcedure(nint window, uint message, nint wParam, nint lParam);

    public delegate nint HookProcedure(int code, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WindowClassEx
    {
        public uint Size;
        public uint Style;
        public WindowProcedure WindowProcedure;
        public int ClassExtra;
        public int WindowExtra;
        public nint Instance;
        public nint Icon;
        public nint Cursor;
        public nint Background;
        public string? MenuName;
        public string ClassName;
        public nint SmallIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Point
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Message
    {
        public nint Window;
        public uint Id;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public Point Point;
    }

    // KBDLLHOOKSTRUCT
    [StructLayout(LayoutKind.Sequential)]
    public struct KeyboardHookInfo
    {
        public uint VirtualKey;
        public uint Scan;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }
}
