using Ralnovia.Core.Hud;
using Ralnovia.Core.Settings;

namespace Ralnovia.Tests;

public class HudRulesTests
{
    private static SettingsStore Open(TempRoot root, string json = "{\"schemaVersion\":1}")
    {
        File.WriteAllText(root.Paths.Settings, json);
        var store = new SettingsStore(root.Paths.Settings);
        store.Load();
        return store;
    }

    [Fact]
    public void ReadMigratesTheOldPositionAndBoundsEveryKnob()
    {
        using var root = new TempRoot();
        var store = Open(root, """
            { "schemaVersion": 1, "hud_position": "near_caret", "hud_opacity_percent": 10,
              "hud_scale_percent": 500, "hud_background": "solid", "hud_background_color": " #f2f2f7",
              "hud_text_color": "red", "hud_width": 100, "hud_height": 0 }
            """);
        var look = HudLook.Read(store);
        Assert.Equal((HudLook.PositionPointer, 40, 200), (look.Position, look.OpacityPercent, look.ScalePercent));
        Assert.Equal(("#F2F2F7", "#FFFFFF"), (look.BackgroundColor, look.TextColor));
        Assert.Equal((168d, 0d), (look.Width, look.Height));
        Assert.False(look.HasBox || look.HasCustomPoint);
        Assert.True(look.LightPanel);

        store.Write("hud_position", "left", HudLook.PositionBottom);
        store.Write("hud_background", "glass", "glass");
        look = HudLook.Read(store);
        Assert.Equal(HudLook.PositionBottom, look.Position);
        Assert.False(look.LightPanel);   // glass is judged by its dark tint, not the stored colour
    }

    [Fact]
    public void PresetsWriteTheirKnobsAndStandardClearsThem()
    {
        using var root = new TempRoot();
        var store = Open(root);
        HudStylePreset.Apply(store, HudStylePreset.Crisp);
        HudColorPreset.Apply(store, HudColorPreset.Light);
        var look = HudLook.Read(store);
        Assert.Equal((100, 10d, true, true), (look.OpacityPercent, look.CornerRadius, look.Border, look.Shadow));
        Assert.Equal((true, "#F2F2F7", "#1C1C1E"), (look.SolidBackground, look.BackgroundColor, look.TextColor));

        HudStylePreset.Apply(store, HudStylePreset.Custom);   // only the name: the knobs stay
        Assert.Equal((HudStylePreset.Custom, 10d), (HudStylePreset.Read(store), HudLook.Read(store).CornerRadius));

        HudStylePreset.Apply(store, HudStylePreset.Standard);
        HudColorPreset.Apply(store, HudColorPreset.Standard);
        Assert.DoesNotContain("hud_", File.ReadAllText(root.Paths.Settings));
        store.Write("hud_color_preset", "neon", HudColorPreset.Standard);
        Assert.Equal(HudColorPreset.Standard, HudColorPreset.Read(store));
    }

    [Fact]
    public void PlacementFollowsTheAnchorAndStaysOnTheWorkArea()
    {
        using var root = new TempRoot();
        var store = Open(root);
        var look = HudLook.Read(store);
        (double Left, double Top, double Width, double Height) area = (100, 50, 1920, 1040);
        (double, double) At(HudLook l, double px = 0, double py = 0) =>
            HudPlacement.Origin(l, area.Left, area.Top, area.Width, area.Height, 560, 86, px, py);

        Assert.Equal((560d, 86d), HudPlacement.Size(look, area.Width, area.Height));
        Assert.Equal((200d, 86d), HudPlacement.Size(look, 200, 600));
        Assert.Equal((780d, 908d), At(look));
        Assert.Equal((780d, 74d), At(look with { Position = HudLook.PositionTop }));
        var pointer = look with { Position = HudLook.PositionPointer };
        Assert.Equal((720d, 518d), At(pointer, 1000, 500));      // below the pointer
        Assert.Equal((100d, 976d), At(pointer, 110, 1080));      // above it near the bottom, kept on screen
        Assert.Equal((780d, 908d), At(look with { Position = HudLook.PositionCustom }));   // no point yet

        // A drag stores the panel's corner; a point past the edge is pulled back in.
        store.Write("hud_position", HudLook.PositionCustom, HudLook.PositionBottom);
        store.Write("hud_custom_x", 2500.4, HudLook.Unset);
        store.Write("hud_custom_y", 60.6, HudLook.Unset);
        store.Write("hud_width", 1000d, 0d);
        store.Write("hud_height", 40d, 0d);
        look = HudLook.Read(store);
        Assert.Equal((1460d, 61d), At(look));
        Assert.Equal((800d, 56d), HudPlacement.Size(look, 800, 400));
    }

    [Fact]
    public void TextColourFollowsTheBackgroundUnlessTheUserChoseOne()
    {
        Assert.Equal(HudColor.Ink, HudColor.TextFor("#F2F2F7", HudColor.White));
        Assert.Equal(HudColor.White, HudColor.TextFor("#000000", HudColor.Ink));
        Assert.Equal(HudColor.White, HudColor.TextFor("#000000", "bad"));
        Assert.Equal("#FF3B30", HudColor.TextFor("#F2F2F7", "#ff3b30"));
        Assert.Equal(21, HudColor.Contrast("#FFFFFF", "#000000"), 3);
        Assert.True(HudColor.Contrast("#FFFFFF", "#F2F2F7") < 3);   // the settings pane's weak-contrast warning
    }
}
