using System;
using System.Windows;
using System.Windows.Media;
using System.Security;

namespace Ralnovia.App;

// The "System" appearance follows Windows; "Light" and "Dark" fix the application's ThemeMode, and the
// brushes read here come from one of two palettes, the Windows 11 Fluent light and dark values.
internal static class Theme
{
    public const string System = "system";
    public const string Light = "light";
    public const string Dark = "dark";

    public static bool IsDark { get; private set; }

    public static event Action? Changed;

    /// <summary>
    /// Anything but "light" or "dark", including null or a different case, becomes System.
    /// </summary>
    public static string Normalize(string value) =>
        value == Light || value == Dark ? value : System;

    public static void Apply(string appearance)
    {
        string normalized = Normalize(appearance);
        bool dark = normalized == Dark || (normalized == System && WindowsUsesDark());

        // Without a running Application only IsDark changes.
        if (Application.Current is { } app)
        {
            app.ThemeMode = normalized switch
            {
                Light => ThemeMode.Light,
                Dark => ThemeMode.Dark,
                _ => ThemeMode.System
            };
        }
        // Hand-drawn surfaces read the brushes below, so they are told when the palette flips.
        bool changed = dark != IsDark;
        IsDark = dark;
        // Raised only when the palette actually flips, so applying the same appearance twice
        // raises nothing.
        if (changed)
            Changed?.Invoke();
    }

    // HKCU\...\Personalize\AppsUseLightTheme is zero while Windows is in dark mode. A registry the user
    // cannot read leaves the Light theme appearance, which is what Windows itself picks in that case.
    public static bool WindowsUsesDark()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key or a value that is not an int reads as light.
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    // Frozen brushes with fixed colours for the surface palette.
    private static SolidColorBrush Rgb(byte r, byte g, byte b, byte a = 255)
    {
        // Frozen, so the brush may be read from any thread and cannot be changed by whoever holds
        // it.
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Each read builds a new brush, so two reads are never the same object. Compare by colour, not
    /// by reference.
    /// </summary>
    public static Brush WindowBackground => IsDark ? Rgb(0x20, 0x20, 0x20) : Rgb(0xF3, 0xF3, 0xF3);
    public static Brush Sidebar => IsDark ? Rgb(0x2B, 0x2B, 0x2B) : Rgb(0xEB, 0xEB, 0xEB);
    public static Brush Card => IsDark ? Rgb(0x2D, 0x2D, 0x2D) : Rgb(0xFF, 0xFF, 0xFF);
    public static Brush CardBorder => IsDark ? Rgb(0x3C, 0x3C, 0x3C) : Rgb(0xE0, 0xE0, 0xE0);
    public static Brush Hairline => IsDark ? Rgb(0x3C, 0x3C, 0x3C) : Rgb(0xE5, 0xE5, 0xE5);
    public static Brush Text => IsDark ? Rgb(0xFF, 0xFF, 0xFF) : Rgb(0x1B, 0x1B, 0x1B);
    public static Brush Caption => IsDark ? Rgb(0xA8, 0xA8, 0xA8) : Rgb(0x5F, 0x5F, 0x5F);
    public static Brush Warning => IsDark ? Rgb(0xFF, 0x99, 0xA4) : Rgb(0xC4, 0x2B, 0x1C);
    // These two are the WinUI AccentFillColorDefaultBrush in light and dark mode.
    public static Brush Accent => IsDark ? Rgb(0x60, 0xCD, 0xFF) : Rgb(0x00, 0x5F, 0xB8);

    // Zero strength is a quarter coverage, half strength 94 percent and full strength opaque; alpha is
    // how much of that coverage the fill paints, with the text over it.
    public static Brush PopupBackground(double strength)
    {
        double s = Math.Clamp(strength, 0, 1);
        // Worked values: strength 0 gives alpha 64, 0.25 gives 152, 0.5 gives 240 and 1 gives 255.
        // Values outside 0 to 1 are clamped first.
        double coverage = s <= 0.5 ? 0.25 + s / 0.5 * 0.69 : 0.94 + (s - 0.5) / 0.5 * 0.06;
        byte alpha = (byte)Math.Round(coverage * 255);
        return IsDark ? Rgb(0x2B, 0x2B, 0x2B, alpha) : Rgb(0xF7, 0xF7, 0xF7, alpha);
    }

    public static Brush PopupBorder => IsDark ? Rgb(255, 255, 255, 48) : Rgb(0, 0, 0, 64);
}
