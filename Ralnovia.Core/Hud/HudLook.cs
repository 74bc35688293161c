using Ralnovia.Core.Settings;

namespace Ralnovia.Core.Hud;

/// <summary>
/// HUD appearance & placement, resolved from settings: the legacy
/// close-to-cursor option migrates to <see cref="PositionPointer"/>; custom placement is its
/// own value with stored coordinates ("Pick on screen" / drag to set them).
/// </summary>
/// <param name="OpacityPercent">Panel fill opacity, 40–100 (glass controls / solid too).</param>
/// <param name="ScalePercent">Uniform scale of the whole HUD, 70–200.</param>
/// <param name="CornerRadius">Rounded-corner radius in device-independent pixels, 0–40.</param>
/// <param name="Border">Thin outline around the panel (off by default).</param>
/// <param name="Shadow">Soft drop shadow under the panel.</param>
/// <param name="SolidBackground"><c>false</c> = translucent frosted panel; <c>true</c> = solid
/// HUD background over any content.</param>
/// <param name="BackgroundColor">Solid HUD background as #RRGGBB.</param>
/// <param name="TextColor">Panel text & symbols as #RRGGBB.</param>
/// <param name="BorderColor">HUD border as #RRGGBB.</param>
/// <param name="Position"><see cref="PositionBottom"/> / <see cref="PositionTop"/> (centered
/// at that screen edge), <see cref="PositionPointer"/> (floats near the mouse pointer), or
/// <see cref="PositionCustom"/> (at <see cref="CustomX"/>/<see cref="CustomY"/>).</param>
/// <param name="CustomX">Custom HUD center, fraction 0–1 across the primary monitor work area.</param>
/// <param name="CustomY">Custom HUD center, fraction 0–1 across the primary monitor work area.</param>
/// <param name="Width">Custom HUD box width in device-independent pixels, 0 = unset.</param>
/// <param name="Height">Custom HUD box height in device-independent pixels, 0 = unset.</param>
public sealed record HudLook(
    int OpacityPercent,
    int ScalePercent,
    double CornerRadius,
    bool Border,
    bool Shadow,
    bool SolidBackground,
    string BackgroundColor,
    string TextColor,
    string BorderColor,
    string Position,
    double CustomX,
    double CustomY,
    double Width,
    double Height)
{
    public const string PositionBottom = "bottom_center";
    public const string PositionTop = "top_center";
    /// <summary>
    /// The stored value stays "near_cursor" while the constant is named Pointer; changing the
    /// string would send saved settings to the bottom fallback in Read.
    /// </summary>
    public const string PositionPointer = "near_cursor";
    public const string PositionCustom = "custom";

    /// <summary>Every position, in picker order.</summary>
    public static readonly IReadOnlyList<string> Positions =
        [PositionBottom, PositionTop, PositionPointer, PositionCustom];

    /// <summary>
    /// "Not set yet" sentinel for the legacy unbounded custom point. The picker persists its
    /// own HUD-box center and marker coordinates as normalized 0–1 values, so an unset or
    /// pre-migration point can sit anywhere below -500000.
    /// </summary>
    public const double Unset = -1_000_000;

    /// <summary>
    /// Panel fill opacity percent. The default is deliberately translucent so the blurred
    /// backdrop refraction reads through the HUD's middle — a high default (100) made
    /// that refraction invisible, since a fully opaque panel covers the whole effect.
    /// </summary>
    public const int DefaultOpacity = 80;

    /// <summary>
    /// 100 percent is a Scale multiplier of 1.0.
    /// </summary>
    public const int DefaultScale = 100;

    public const double DefaultCornerRadius = 14;

    /// <summary>Default HUD background color, pure black.</summary>
    public const string DefaultBackground = "#000000";

    /// <summary>Default panel text & symbol color, pure white.</summary>
    public const string DefaultText = "#FFFFFF";

    /// <summary>Default HUD border color, pure white.</summary>
    public const string DefaultBorder = "#FFFFFF";

    /// <summary>The settings keys HUD appearance owns (reset drill).</summary>
    public static readonly IReadOnlyList<string> Keys =
    [
        "hud_style_preset",
        "hud_color_preset",
        "hud_opacity_percent",
        "hud_scale_percent",
        "hud_corner_radius",
        "hud_border",
        "hud_shadow",
        "hud_background",
        "hud_background_color",
        "hud_text_color",
        "hud_border_color",
        "hud_position",
        "hud_custom_x",
        "hud_custom_y",
        "hud_width",
        "hud_height",
    ];

    /// <summary>Render scale as a 0.70–2.00 multiplier.</summary>
    public double Scale => ScalePercent / 100.0;

    /// <summary>True once the picker recorded a custom point ("Pick on screen" or a drag).</summary>
    public bool HasCustomPoint => CustomX > -500_000 && CustomY > -500_000;

    /// <summary>True once the panel box has an explicit size from the picker or corner drag.</summary>
    public bool HasBox => Width > 0 && Height > 0;

    /// <summary>Reads the current appearance from settings (clamped & migrated by the store).</summary>
    public static HudLook Read(SettingsStore store)
    {
        // A missing key reads as bottom center.
        var position = store.ReadString("hud_position", PositionBottom);
        // Legacy migration: the old "closeToCaret" option (falls back to the centered HUD where
        // the caret cannot be read) becomes the new close-to-cursor position.
        if (position == "near_caret")
        {
            position = PositionPointer;
        }

        // This list repeats Positions and must stay in step with it; any unknown or misspelled
        // value falls back to bottom center.
        if (Array.IndexOf<string>([PositionBottom, PositionTop, PositionPointer, PositionCustom], position) < 0)
        {
            position = PositionBottom;
        }

        // The custom coordinates are read without bounds so the Unset default and legacy points
        // survive. Width and height are capped at 1200 and 500 before BoxSide raises small values.
        return new HudLook(
            OpacityPercent: store.ReadInt("hud_opacity_percent", DefaultOpacity, 40, 100),
            ScalePercent: store.ReadInt("hud_scale_percent", DefaultScale, 70, 200),
            CornerRadius: store.ReadDouble("hud_corner_radius", DefaultCornerRadius, 0, 40),
            Border: store.ReadBool("hud_border", false),
            Shadow: store.ReadBool("hud_shadow", true),
            SolidBackground: string.Equals(
                store.ReadString("hud_background", "glass"),
                "solid",
                StringComparison.Ordinal),
            BackgroundColor: HudColor.Normalize(
                store.ReadString("hud_background_color", DefaultBackground), DefaultBackground),
            TextColor: HudColor.Normalize(store.ReadString("hud_text_color", DefaultText), DefaultText),
            BorderColor: HudColor.Normalize(
                store.ReadString("hud_border_color", DefaultBorder), DefaultBorder),
            Position: position,
            CustomX: store.ReadDouble("hud_custom_x", Unset, double.MinValue, double.MaxValue),
            CustomY: store.ReadDouble("hud_custom_y", Unset, double.MinValue, double.MaxValue),
            Width: BoxSide(store.ReadDouble("hud_width", 0, 0, 1200), 168),
            Height: BoxSide(store.ReadDouble("hud_height", 0, 0, 500), 56));
    }

    /// <summary>
    /// Zero or less means unset and stays 0; a set value is raised to the minimum. Example: width
    /// 100 becomes 168, 300 stays 300, and height 20 becomes 56.
    /// </summary>
    private static double BoxSide(double value, double minimum) => value <= 0 ? 0 : Math.Max(minimum, value);

    /// <summary>
    /// The colour the HUD actually paints behind its controls — the translucent glass tint
    /// (over a dark behind-window blur) or the solid background. Waveform visibility keys off
    /// <see cref="LightPanel"/> of THIS, so contrast is judged against what's really behind
    /// the bars.
    /// </summary>
    public string MeasuredBackground => SolidBackground ? BackgroundColor : HudColor.Glass;

    /// <summary>
    /// True when the measured background is light enough that bar highlights need an
    /// explicit dark border to stay visible (the waveform's adaptive outline).
    /// </summary>
    public bool LightPanel => HudColor.PrefersDarkText(MeasuredBackground);
}
