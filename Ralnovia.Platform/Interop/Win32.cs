using System.Runtime.InteropServices;

namespace Ralnovia.Platform.Interop;

// Win32 constants and structures, with their values from the Windows headers.
internal static partial class Win32
{
    // standard clipboard formats (winuser.h)
    public const uint CfBitmap = 2;
    public const uint CfMetafilePict = 3;
    public const uint CfPalette = 9;
    public const uint CfUnicodeText = 13;
    public const uint CfEnhancedMetafile = 14;
    public const uint CfOwnerDisplay = 0x0080;
    public const uint CfDspBitmap = 0x0082;
    public const uint CfDspMetafilePict = 0x0083;
    public const uint CfDspEnhancedMetafile = 0x008E;

    // GlobalAlloc flags (winbase.h)
    public const uint GmemMoveable = 0x0002;

    // SendInput (winuser.h)
    public const uint InputKeyboard = 1;
    public const uint KeyeventfExtendedKey = 0x0001;
    public const uint KeyeventfKeyUp = 0x0002;
    public const uint KeyeventfUnicode = 0x0004;

    // virtual keys
    public const ushort VkReturn = 0x0D;
    public const ushort VkShift = 0x10;
    public const ushort VkControl = 0x11;
    public const ushort VkInsert = 0x2D;
    public const ushort VkV = 0x56;

    // INPUT: a DWORD type and the union, which is pointer-aligned (offset 8 and 40 bytes in
    // all on x64, offset 4 and 28 bytes on x86).
    [StructLayout(LayoutKind.Sequential)]
    public struct Input
    {
        public uint Type;
        public InputUnion Union;
    }

    // MOUSEINPUT is the largest member and sets the union's size.
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
        [FieldOffset(0)] public HardwareInput Hardware;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MouseInput
    {
        public int Dx;
        public int Dy;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct HardwareInput
    {
        public uint Msg;
        public ushort ParamL;
        public ushort ParamH;
    }
}
