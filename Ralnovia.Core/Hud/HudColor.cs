/*
 * Parses hex colours and derives relative luminance and contrast ratio to pick readable caption
 * colours. TextFor keeps a custom text colour and only switches between the white and ink
 * defaults, choosing whichever contrasts more with the background.
 */
using System.Globalization;

namespace Ralnovia.Core.Hud;

/// <summary>자막 가독성 계산.</summary>
public static class HudColor
{
    public const string Glass = "#2A2A2A";
    public const string White = "#FFFFFF";
    public const string Ink = "#1C1C1E";
    /// <summary>`#RRGGBB`로 정규화하고 실패하면 폴백을 돌려준다.</summary>
    public static string Normalize(string value, string fallback)
        => TryParse(value, out var r, out var g, out var b) ? "#" + r.ToString("X2", CultureInfo.InvariantCulture) + g.ToString("X2", CultureInfo.InvariantCulture) + b.ToString("X2", CultureInfo.InvariantCulture) : fallback;
    public static bool TryParse(string value, out byte r, out byte g, out byte b)
    {
        r = g = b = 0;
        // Null counts as empty and the leading # is optional; for example "#1c1c1e" parses to
        // 0x1C1C1E, giving r=g=b=28.
        var hex = (value ?? "").Trim().TrimStart('#');
        if (hex.Length != 6 || !int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)) return false;
        r = (byte)(rgb >> 16); g = (byte)(rgb >> 8); b = (byte)rgb; return true;
    }
    public static double Luminance(string color)
    {
        // A failed parse leaves 0,0,0, so an unreadable colour is treated as black with luminance
        // 0.
        TryParse(color, out var r, out var g, out var b);
        return 0.2126 * Channel(r) + 0.7152 * Channel(g) + 0.0722 * Channel(b);
    }
    static double Channel(byte value)
    {
        var c = value / 255.0;
        // Linearises the sRGB channel before weighting.
        return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }
    public static double Contrast(string a, string b)
    {
        var l1 = Luminance(a); var l2 = Luminance(b);
        // The ratio runs from 1 to 21; white against black gives 1.05 / 0.05 = 21.
        return (Math.Max(l1, l2) + 0.05) / (Math.Min(l1, l2) + 0.05);
    }
    public static bool PrefersDarkText(string background) => Contrast(Ink, background) > Contrast(White, background);
    /// <summary>배경과 현재 글씨색을 고려해 실제 렌더링에 쓸 글씨색을 고른다.</summary>
    public static string TextFor(string background, string currentText)
    {
        var current = Normalize(currentText, White);
        // An unparsable currentText becomes White and so gets the automatic choice.
        if (current != White && current != Ink) return current;
        return PrefersDarkText(background) ? Ink : White;
    }
    /// <summary>녹음 점. 어두운 자막창에서는 밝은 빨강, 밝은 자막창에서는 WCAG AA 색상.</summary>
    public static string RecordingDot(bool lightPanel) => lightPanel ? "#C8102E" : "#FF453A";
    /// <summary>설정 경고·다운로드 상태. 어두운 면에서는 밝은 호박색.</summary>
    public static string Warning(bool lightPanel) => lightPanel ? "#A85400" : "#FF9F0A";
}
