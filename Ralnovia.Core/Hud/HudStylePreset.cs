using Ralnovia.Core.Settings;

namespace Ralnovia.Core.Hud;

/// <summary>
/// One-stop HUD appearance (dictation settings): writes a curated bundle of the individual
/// knobs — Standard (the historical look), Crisp (opaque, 10px corners, border, shadow),
/// Quiet (55% opacity, 90% scale, no shadow) — while <c>custom</c> only records the name.
/// </summary>
public static class HudStylePreset
{
    public const string Standard = "standard";
    public const string Crisp = "crisp";
    public const string Quiet = "quiet";
    public const string Custom = "custom";

    /// <summary>Presets in picker order.</summary>
    public static readonly IReadOnlyList<string> Choices =
        [Standard, Crisp, Quiet, Custom];

    /// <summary>Reads the persisted preset name (clamped to known value or "standard").</summary>
    public static string Read(SettingsStore store)
    {
        var preset = store.ReadString("hud_style_preset", Standard);
        // Unknown or stale names fall back to standard, so callers only ever see entries of
        // Choices. Keep this list in step with Choices.
        return Array.IndexOf<string>([Standard, Crisp, Quiet, Custom], preset) >= 0 ? preset : Standard;
    }

    /// <summary>Writes a curated preset's knobs and names the bundle it wrote.</summary>
    public static void Apply(SettingsStore store, string preset)
    {
        // The name is written for every preset, custom included. Only the knob writes below are
        // conditional.
        store.Write("hud_style_preset", preset, Standard);
        // Custom and unknown names land on the all-zero default tuple, which the guard below never
        // writes.
        var knobs = preset switch
        {
            Standard => (Opacity: 80, Scale: 100, Radius: 14.0, Border: false, Shadow: true),
            Crisp => (Opacity: 100, Scale: 100, Radius: 10.0, Border: true, Shadow: true),
            Quiet => (Opacity: 55, Scale: 90, Radius: 16.0, Border: false, Shadow: false),
            _ => default,
        };
        // Custom leaves the individual knobs as the user set them, and choosing it only records
        // the name.
        if (preset is Crisp or Quiet or Standard)
        {
            // Each knob write passes that knob's HudLook fallback. The border and shadow writes
            // pass false and true, which match the Standard bundle.
            store.Write("hud_opacity_percent", knobs.Opacity, HudLook.DefaultOpacity);
            store.Write("hud_scale_percent", knobs.Scale, HudLook.DefaultScale);
            store.Write("hud_corner_radius", knobs.Radius, HudLook.DefaultCornerRadius);
            store.Write("hud_border", knobs.Border, false);
            store.Write("hud_shadow", knobs.Shadow, true);
        }
    }

    /// <summary>Resource key for a preset's title.</summary>
    public static string TitleKey(string preset) => preset switch
    {
        Crisp => "dictation.settings.appearance.preview.preset.crisp",
        Quiet => "dictation.settings.appearance.preview.preset.quiet",
        Custom => "dictation.common.custom",
        _ => "dictation.common.standard",
    };
}

/// <summary>One-stop HUD colour preset; writes the background mode and panel/text/border colour knobs.</summary>
public static class HudColorPreset
{
    public const string Standard = "standard";
    public const string Black = "black";
    public const string Light = "light";
    public const string Custom = "custom";

    public static readonly IReadOnlyList<string> Choices =
        [Standard, Black, Light, Custom];

    public static string Read(SettingsStore store)
    {
        var preset = store.ReadString("hud_color_preset", Standard);
        // This is the same clamp as the style preset: anything outside Choices reads as standard.
        return Array.IndexOf<string>([Standard, Black, Light, Custom], preset) >= 0 ? preset : Standard;
    }

    public static void Apply(SettingsStore store, string preset)
    {
        store.Write("hud_color_preset", preset, Standard);
        // Custom writes only the name and keeps the current colours and background mode.
        if (preset is Standard or Black or Light)
        {
            // Standard and Black share the HudLook colours and differ only in glass versus solid
            // background. Light uses one colour for both text and border.
            var (background, backgroundColor, textColor, borderColor) = preset switch
            {
                Black => ("solid", HudLook.DefaultBackground, HudLook.DefaultText, HudLook.DefaultBorder),
                Light => ("solid", "#F2F2F7", "#1C1C1E", "#1C1C1E"),
                _ => ("glass", HudLook.DefaultBackground, HudLook.DefaultText, HudLook.DefaultBorder),
            };
            store.Write("hud_background", background, "glass");
            store.Write("hud_background_color", backgroundColor, HudLook.DefaultBackground);
            store.Write("hud_text_color", textColor, HudLook.DefaultText);
            store.Write("hud_border_color", borderColor, HudLook.DefaultBorder);
        }
    }

    /// <summary>
    /// Unknown names get the standard title, which matches what Read returns for them.
    /// </summary>
    public static string TitleKey(string preset) => preset switch
    {
        Black => "dictation.hud.color.black",
        Light => "dictation.common.light",
        Custom => "dictation.common.custom",
        _ => "dictation.common.standard",
    };
}
