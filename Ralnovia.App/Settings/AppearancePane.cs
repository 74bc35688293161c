/*
 * Builds the appearance settings page as a WPF element tree and keeps it in step with the settings
 * store in both directions. While Build creates each control, it registers a refresh closure in
 * _fills. Fill runs all of those closures with _filling raised, so the change events that the
 * programmatic updates fire do not write back. User edits write straight to Store and then usually
 * pass through LookEdited, ColorEdited or Changed, which rerun Fill so that dependent controls and
 * the live preview follow. The preview is a WordsOverlay opened from the detail expander, and
 * dragging or resizing it writes position and size back to the store.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Ralnovia.App.Hud;
using Ralnovia.Core.Hud;
using Ralnovia.Core.Localization;
using Ralnovia.Core.Settings;
using Forms = System.Windows.Forms;
using Primitives = System.Windows.Controls.Primitives;

namespace Ralnovia.App.Settings;

/// <summary>
/// 外見ペイン: テーマと背景のうすさ、録音中表示のスタイル/配色プリセット、詳細（位置・寸法・色など）と
/// プレビューをまとめる。
/// </summary>
internal sealed class AppearancePane
{
    /// <summary>
    /// Supplies every label, hint and accessible name on the page.
    /// </summary>
    private readonly Localizer _l;
    private readonly AppSettings _settings;
    private readonly Func<Window> _owner;

    /// <summary>いま表示しているプレビュー（録音中の見た目）。詳細にあるボタンがトグルする。</summary>
    private WordsOverlay? _preview;
    /// <summary>
    /// Caption flips between show and hide; it is assigned in Detail, so it stays null until Build
    /// has run, and both preview methods check for that.
    /// </summary>
    private Button? _previewButton;

    /// <summary>
    /// 設定の値をコントロールへ合わせる間だけ立つフラグ。立っている間はイベントから設定を書き戻さない。
    /// </summary>
    private bool _filling;

    /// <summary>録音中の表示が出ない設定のとき無効にするコントロール。</summary>
    private readonly List<FrameworkElement> _overlayControls = [];
    /// <summary>
    /// One refresh closure per control, appended as Build creates it; Fill runs them in that order,
    /// and entries are never removed.
    /// </summary>
    private readonly List<Action> _fills = [];

    /// <summary>
    /// Only stores dependencies; no controls exist until Build is called.
    /// </summary>
    public AppearancePane(Localizer localizer, AppSettings settings, Func<Window> owner)
    {
        _l = localizer;
        _settings = settings;
        _owner = owner;
    }

    private SettingsStore Store => _settings.Store;

    /// <summary>
    /// 表示を出さない設定（listening_display = instant）では見た目のキーが参照されないので、
    /// 見た目のコントロールを無効にする。
    /// </summary>
    private bool OverlayEnabled => _settings.ListeningDisplay != "instant";

    /// <summary>
    /// Assembles the theme card, the heading, the style and color card and the detail expander in
    /// that order, then calls Fill so every control shows the stored values before the tree is
    /// returned.
    /// </summary>
    public UIElement Build()
    {
        var stack = new StackPanel();
        void Add(UIElement element) => stack.Children.Add(element);

        Add(SettingsUi.Card(
            SettingsUi.Row(null, _l.L("settings.system.appearance"), _l.L("settings.system.appearance.tip"),
                ThemeChoice()),
            SettingsUi.Row(null, _l.L("settings.general.backgroundOpacity"),
                _l.L("settings.general.backgroundOpacity.tip"), StrengthSlider())));

        // The "overlay off" caption is decided once here from OverlayEnabled; Fill does not
        // revisit it.
        Add(SettingsUi.Heading(_l.L("dictation.common.livePreview"),
            OverlayEnabled ? null : _l.L("windows.settings.appearance.overlayOff")));
        // Both combo boxes are wrapped in Overlay, so Fill disables them whenever the listening
        // display is instant.
        Add(SettingsUi.Card(
            SettingsUi.Row(null, _l.L("dictation.common.livePreview"),
                _l.L("dictation.settings.appearance.preview.preset.hint"), Overlay(StyleChoice())),
            SettingsUi.Row(null, _l.L("dictation.settings.appearance.preview.colorScheme"),
                _l.L("dictation.settings.appearance.preview.colorScheme.hint"), Overlay(ColorChoice()))));
        Add(Detail());

        Fill();
        return stack;
    }

    /// <summary>
    /// 窓を開いた/外部から設定が変わったとき、値をコントロールへ合わせる。ここからは設定を書かないので
    /// 書き戻し・再読み込みのループにならない。
    /// </summary>
    public void Fill()
    {
        // Raised before the closures run so that SelectionChanged, Checked and ValueChanged
        // handlers fired by these assignments see it and skip their writes.
        _filling = true;
        foreach (var fill in _fills) fill();
        foreach (var control in _overlayControls)
            control.IsEnabled = OverlayEnabled;
        // Cleared before the preview update, which assigns Look directly rather than going through
        // any control handler.
        _filling = false;
        // Re-reading the store here is what makes every edit appear in an open preview
        // immediately.
        if (_preview is not null)
            _preview.Look = HudLook.Read(Store);
    }

    /// <summary>
    /// Can be called with no preview open; it is used by the expander's Collapsed event and by
    /// TogglePreview, and it restores the button caption.
    /// </summary>
    public void ClosePreview()
    {
        _preview?.Hide();
        _preview = null;
        if (_previewButton is not null)
            _previewButton.Content = _l.L("dictation.settings.appearance.preview.show");
    }

    /// <summary>
    /// Registers the control for enable/disable in Fill and returns the same instance, so the call
    /// can sit inline inside row construction.
    /// </summary>
    private T Overlay<T>(T control) where T : FrameworkElement
    {
        _overlayControls.Add(control);
        return control;
    }

    // ---- テーマと背景 ---------------------------------------------------------------------

    private ComboBox ThemeChoice() => Choices(
        new (string, string)[]
        {
            ("system", _l.L("appearance.system")),
            ("light", _l.L("appearance.light")),
            ("dark", _l.L("appearance.dark")),
        },
        current: () => _settings.Appearance,
        write: value => Store.Write("appearance", value, "system"));

    /// <summary>背景のうすさ 0〜100%（設定の backgroundStrength は 0.0〜1.0）。</summary>
    private UIElement StrengthSlider()
    {
        // The slider works in percent (0–100), while the store holds a fraction (0.0–1.0).
        var slider = new Slider
        {
            Minimum = 0, Maximum = 100, Width = 140, SmallChange = 5, LargeChange = 10,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var label = new TextBlock
        {
            Width = 40, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Foreground = SettingsUi.Caption,
        };
        // Rounds for display, so a value of 37.6 shows "38%".
        void SetLabel() => label.Text =
            ((int)Math.Round(slider.Value)).ToString(CultureInfo.CurrentCulture) + "%";
        _fills.Add(() =>
        {
            // A stored 0.42 becomes slider value 42.
            slider.Value = Math.Round(_settings.BackgroundStrength * 100);
            SetLabel();
        });
        // The label follows every movement, including mid-drag, while store writes are gated
        // separately below.
        slider.ValueChanged += (_, _) => SetLabel();
        // Writes the rounded percent as a fraction with fallback 0.5, so 73.4 becomes 0.73; during
        // Fill it does nothing.
        void Commit()
        {
            if (!_filling)
                Store.Write("backgroundStrength", Math.Round(slider.Value) / 100, 0.5);
        }
        // ドラッグ中は書かず、離したときに書く。キー操作などドラッグ以外の変化はそのまま書く。
        slider.AddHandler(Primitives.Thumb.DragCompletedEvent,
            new Primitives.DragCompletedEventHandler((_, _) => Commit()));
        // Covers keyboard, wheel and track clicks; while the thumb is being dragged it returns,
        // leaving the single write to DragCompleted.
        slider.ValueChanged += (_, _) =>
        {
            // Before the template is applied, Template or the part can be missing; the pattern
            // then fails and the change is committed.
            if (slider.Template?.FindName("PART_Track", slider) is Primitives.Track track
                && track.Thumb.IsDragging)
                return;
            Commit();
        };
        // Gives screen readers the same name as the row label.
        AutomationProperties.SetName(slider, _l.L("settings.general.backgroundOpacity"));
        return SettingsUi.Inline(slider, label);
    }

    /// <summary>
    /// Apply writes the preset's keys, and Changed refreshes every stepper, toggle and color well
    /// to the values the preset set.
    /// </summary>
    private ComboBox StyleChoice() => Choices(
        HudStylePreset.Choices.Select(p => (p, _l.L(HudStylePreset.TitleKey(p)))),
        current: () => HudStylePreset.Read(Store),
        write: value =>
        {
            HudStylePreset.Apply(Store, value);
            Changed();
        });

    /// <summary>
    /// Mirrors StyleChoice for color presets, refreshing the color wells and the contrast warning
    /// afterwards.
    /// </summary>
    private ComboBox ColorChoice() => Choices(
        HudColorPreset.Choices.Select(p => (p, _l.L(HudColorPreset.TitleKey(p)))),
        current: () => HudColorPreset.Read(Store),
        write: value =>
        {
            HudColorPreset.Apply(Store, value);
            Changed();
        });

    // ---- 詳細 -----------------------------------------------------------------------------

    private UIElement Detail()
    {
        // Labels come from PositionKey; the combo's current value is read through HudLook, not a
        // raw key.
        var position = Choices(
            HudLook.Positions.Select(p => (p, _l.L(PositionKey(p)))),
            current: () => HudLook.Read(Store).Position,
            write: value =>
            {
                // Read before any write, so size and origin are computed from the position that is
                // currently active.
                var look = HudLook.Read(Store);
                // custom に切り替えたとき、まだ座標が無ければいまの表示位置を座標として書く。
                if (value == "custom" && !look.HasCustomPoint)
                {
                    // SystemParameters.WorkArea is the primary display's work area, excluding the
                    // taskbar.
                    var area = SystemParameters.WorkArea;
                    var (width, height) = HudPlacement.Size(look, area.Width, area.Height);
                    // Computes where the overlay sits under the present position, so switching to
                    // custom keeps it in place instead of jumping.
                    var (x, y) = HudPlacement.Origin(look, area.Left, area.Top, area.Width, area.Height, width, height, 0, 0);
                    Store.Write("hud_custom_x", x, HudLook.Unset);
                    Store.Write("hud_custom_y", y, HudLook.Unset);
                }
                // Written after the coordinates, so by the time Changed refreshes, custom already
                // has a point.
                Store.Write("hud_position", value, "bottom_center");
                Changed();
            });

        // Shows the stored box size or the "automatic" label; it is read-only text filled by the
        // closure below.
        var frame = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center, Foreground = SettingsUi.Caption,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 320,
        };
        var frameReset = SettingsUi.Button(_l.L("dictation.settings.appearance.preview.frame.reset"), () =>
        {
            // Writes 0 for both dimensions, which matches the fallback value for these keys.
            Store.Write("hud_width", 0d, 0d);
            Store.Write("hud_height", 0d, 0d);
            Changed();
        });
        _fills.Add(() =>
        {
            var look = HudLook.Read(Store);
            // A box of 412.6 by 96.2 is shown as "413 × 96".
            frame.Text = look.HasBox
                ? Math.Round(look.Width).ToString(CultureInfo.CurrentCulture) + " × "
                  + Math.Round(look.Height).ToString(CultureInfo.CurrentCulture)
                : _l.L("dictation.settings.appearance.preview.frame.automatic");
            // The reset button is not registered through Overlay, so this closure alone governs
            // whether it is enabled: there must be a box, and the overlay must be on.
            frameReset.IsEnabled = look.HasBox && OverlayEnabled;
        });

        // The shared GroupName makes the two radio buttons mutually exclusive.
        var glass = new RadioButton { Content = _l.L("dictation.settings.appearance.preview.background.glass"), GroupName = "hudBackground" };
        var solid = new RadioButton { Content = _l.L("dictation.settings.appearance.preview.background.solid"), GroupName = "hudBackground", Margin = new Thickness(0, 4, 0, 0) };
        var background = new StackPanel();
        background.Children.Add(glass);
        background.Children.Add(solid);
        // Checked fires only on the newly selected button, so each handler covers one direction of
        // the switch.
        glass.Checked += (_, _) => UseBackground(solid: false);
        solid.Checked += (_, _) => UseBackground(solid: true);
        // Sets both radio buttons explicitly so the group always matches the store.
        _fills.Add(() =>
        {
            var look = HudLook.Read(Store);
            glass.IsChecked = !look.SolidBackground;
            solid.IsChecked = look.SolidBackground;
        });
        // 背景色を変えたら、その上で読みやすい文字色も合わせて書く。
        var backgroundColor = ColorWell("hud_background_color", HudLook.DefaultBackground, chosen =>
        {
            // Runs after ColorWell has already written the new background, and keeps the current
            // text color when TextFor allows it.
            var look = HudLook.Read(Store);
            Store.Write("hud_text_color", HudColor.TextFor(chosen, look.TextColor), HudLook.DefaultText);
        });
        // Not registered through Overlay; the well is enabled only when the overlay is on and the
        // background is solid, because glass mode paints HudColor.Glass instead.
        _fills.Add(() => backgroundColor.IsEnabled = OverlayEnabled && HudLook.Read(Store).SolidBackground);
        // A warning line that Fill shows or collapses.
        var contrast = new TextBlock { Foreground = SettingsUi.Warning, TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        _fills.Add(() =>
        {
            var look = HudLook.Read(Store);
            // The check compares the text color against MeasuredBackground, not the raw setting,
            // and warns below a ratio of 3.
            var weak = HudColor.Contrast(look.TextColor, look.MeasuredBackground) < 3;
            // The message never changes; only its visibility follows the contrast.
            contrast.Text = _l.L("dictation.settings.appearance.preview.contrast.warning") + " "
                            + _l.L("dictation.settings.appearance.preview.contrast.hint");
            contrast.Visibility = weak ? Visibility.Visible : Visibility.Collapsed;
        });

        // Reads the look before switching, so BackgroundColor is still the user's solid color. The
        // text color is then chosen for the color that will actually be painted: that solid color,
        // or HudColor.Glass when glass is selected.
        void UseBackground(bool solid)
        {
            // A Checked event raised by Fill must not rewrite the background or the text color.
            if (_filling) return;
            var look = HudLook.Read(Store);
            Store.Write("hud_background", solid ? "solid" : "glass", "glass");
            var paintedBackground = solid ? look.BackgroundColor : HudColor.Glass;
            Store.Write("hud_text_color", HudColor.TextFor(paintedBackground, look.TextColor), HudLook.DefaultText);
            // Marks the color preset as custom and refreshes the page.
            ColorEdited();
        }

        // Created here because the panel below places it, and the expander's Expanded handler
        // depends on TogglePreview finding it.
        _previewButton = SettingsUi.Button(_l.L("dictation.settings.appearance.preview.show"), TogglePreview);

        // The ranges shown in the hints match the min and max values passed to each Stepper.
        var everyday = new List<UIElement>
        {
            SettingsUi.Row(null, _l.L("dictation.settings.appearance.preview.position"), "",
                Overlay(position)),
            SettingsUi.Row(null, _l.L("dictation.settings.appearance.preview.opacity"),
                _l.L("dictation.settings.appearance.preview.opacity.hint").Trim() + "（40〜100）",
                Overlay(Stepper("hud_opacity_percent", HudLook.DefaultOpacity, 40, 100, 5, "%"))),
            SettingsUi.Row(null, _l.L("dictation.settings.appearance.preview.textSize"),
                _l.L("dictation.settings.appearance.preview.frame.hint").Trim() + "（70〜200）",
                Overlay(Stepper("hud_scale_percent", HudLook.DefaultScale, 70, 200, 10, "%"))),
            SettingsUi.Row(null, _l.L("dictation.settings.appearance.preview.frame"), "",
                SettingsUi.Inline(frame, frameReset)),
            SettingsUi.Row(null, _l.L("dictation.settings.appearance.preview.corners"),
                _l.L("dictation.settings.appearance.preview.corners.hint").Trim() + "（0〜40）",
                Overlay(Stepper("hud_corner_radius", 14, 0, 40, 2, "pt"))),
            SettingsUi.Row(null, _l.L("dictation.settings.appearance.preview.border"), "",
                Overlay(LookToggle("hud_border", false))),
            SettingsUi.Row(null, _l.L("dictation.settings.appearance.preview.shadow"), "",
                Overlay(LookToggle("hud_shadow", true))),
            SettingsUi.Row(null, _l.L("dictation.settings.appearance.preview.background"), "",
                Overlay(background)),
            SettingsUi.Row(null, _l.L("dictation.settings.appearance.preview.backgroundColor"), "", backgroundColor),
            SettingsUi.Row(null, _l.L("dictation.settings.appearance.preview.textColor"), "",
                Overlay(ColorWell("hud_text_color", HudLook.DefaultText, null))),
            SettingsUi.Row(null, _l.L("dictation.settings.appearance.preview.borderColor"),
                _l.L("dictation.settings.appearance.preview.color.hint"),
                Overlay(ColorWell("hud_border_color", HudLook.DefaultBorder, null))),
        };
        // Holds the contrast warning, the preview hint and the show/hide button, below the card.
        var panel = new StackPanel { Margin = new Thickness(14, 4, 14, 12) };
        panel.Children.Add(contrast);
        panel.Children.Add(new TextBlock
        {
            Text = _l.L("dictation.settings.appearance.preview.hint"),
            FontSize = 12, Foreground = SettingsUi.Caption, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 8),
        });
        // Registered through Overlay so that the preview cannot be opened when the listening
        // display is instant.
        panel.Children.Add(Overlay(_previewButton));
        _previewButton.HorizontalAlignment = HorizontalAlignment.Left;

        var content = new StackPanel();
        content.Children.Add(SettingsUi.Card(everyday));
        content.Children.Add(panel);

        // Starts collapsed, so no preview window appears until the user opens the details.
        var expander = new Expander
        {
            Header = new TextBlock
            {
                Text = _l.L("dictation.settings.appearance.preview.adjustInDetail"),
                FontWeight = FontWeights.SemiBold,
            },
            Content = content,
            IsExpanded = false,
            Margin = new Thickness(0, 14, 0, 0),
        };
        // 詳細を開くとプレビューを出し、閉じるとプレビューも消す。
        expander.Expanded += (_, _) =>
        {
            // Only opens a preview; calling TogglePreview when one is already showing would close
            // it instead.
            if (OverlayEnabled && _preview is null) TogglePreview();
        };
        // Collapsing always closes the preview and resets the button caption.
        expander.Collapsed += (_, _) => ClosePreview();
        return expander;
    }

    // ---- プレビュー -----------------------------------------------------------------------

    private void TogglePreview()
    {
        // A second press closes the open preview, which makes the button a toggle.
        if (_preview is not null) { ClosePreview(); return; }
        // The preview starts from the look currently in the store; later edits reach it through
        // Fill.
        _preview = new WordsOverlay(HudLook.Read(Store));
        // A plain move always switches the position to custom and stores the origin. A resize
        // stores the origin only if the position is already custom, so resizing a preset-placed
        // preview keeps its preset. Sizes are rounded, so 300.4 is stored as 300. Fill then
        // updates the position combo, the frame text and the preview itself.
        _preview.Dropped += (frame, resized) =>
        {
            // ドラッグで動かしたら custom に切り替え、座標を保存する。
            if (!resized || HudLook.Read(Store).Position == "custom")
            {
                Store.Write("hud_position", "custom", "bottom_center");
                Store.Write("hud_custom_x", frame.X, HudLook.Unset);
                Store.Write("hud_custom_y", frame.Y, HudLook.Unset);
            }
            if (resized)
            {
                Store.Write("hud_width", Math.Round(frame.Width), 0d);
                Store.Write("hud_height", Math.Round(frame.Height), 0d);
            }
            Fill();
        };
        // Shows the listening status with sample text, so the styling can be judged without
        // recording.
        _preview.Show(WordsOverlay.Status.Listening, _l.L("dictation.hud.status.listening"),
            _l.L("dictation.hud.sampleText"));
        if (_previewButton is not null)
            _previewButton.Content = _l.L("dictation.settings.appearance.preview.hide");
    }

    /// <summary>
    /// Any single look control moves the style preset to custom before the refresh.
    /// </summary>
    private void LookEdited()
    {
        // 個別の見た目をいじったら、スタイルプリセットは custom になる。
        Store.Write("hud_style_preset", "custom", "standard");
        Changed();
    }

    private void ColorEdited()
    {
        // 個別の色をいじったら、配色プリセットは custom になる。
        Store.Write("hud_color_preset", "custom", "standard");
        Changed();
    }

    /// <summary>
    /// Called after every store write, so the whole page and the preview re-read the store.
    /// </summary>
    private void Changed() => Fill();

    // ---- 細かいコントロール ---------------------------------------------------------------

    private CheckBox LookToggle(string key, bool fallback)
    {
        // A checkbox bound to one boolean key, and a member of the style-preset family through
        // LookEdited.
        var box = new CheckBox();
        _fills.Add(() => box.IsChecked = Store.ReadBool(key, fallback));
        // Both Checked and Unchecked share this handler; IsChecked == true turns an indeterminate
        // state into false.
        RoutedEventHandler on = (_, _) =>
        {
            if (!_filling)
            {
                Store.Write(key, box.IsChecked == true, fallback);
                LookEdited();
            }
        };
        box.Checked += on;
        box.Unchecked += on;
        return box;
    }

    /// <summary>数値入力。範囲に収めて書く。角丸だけは小数の値として書く。</summary>
    private FrameworkElement Stepper(string key, int fallback, int min, int max, int step, string unit)
    {
        // The stored value is read already limited to min..max and then rounded to an integer.
        int Current() => (int)Math.Round(Store.ReadDouble(key, fallback, min, max));
        void Apply(int value)
        {
            // Out-of-range input is clamped: typing 45 for corners stores 40, and pressing minus
            // at opacity 40 gives 35, which is clamped back to 40.
            var clamped = Math.Clamp(value, min, max);
            // The corner radius is stored as a double; every other stepper key is stored as an
            // integer.
            if (key == "hud_corner_radius")
                Store.Write(key, (double)clamped, (double)fallback);
            else
                Store.Write(key, clamped, fallback);
            LookEdited();
        }
        var field = new TextBox { Width = 56, TextAlignment = TextAlignment.Center,
                                  VerticalContentAlignment = VerticalAlignment.Center };
        _fills.Add(() => field.Text = Current().ToString(CultureInfo.CurrentCulture));
        // On leaving the field, a value that parses and differs is applied; otherwise the text is
        // reset, so typing "abc" reverts to the stored number.
        field.LostFocus += (_, _) =>
        {
            if (int.TryParse(field.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var parsed)
                && parsed != Current())
                Apply(parsed);
            else
                field.Text = Current().ToString(CultureInfo.CurrentCulture);
        };
        // Enter applies any value that parses and swallows the key. If the text does not parse, it
        // stays until the field loses focus.
        field.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                if (int.TryParse(field.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var parsed))
                    Apply(parsed);
                e.Handled = true;
            }
        };
        // RepeatButton repeats Click while held, and each repeat steps from a freshly read
        // Current.
        var minus = new Primitives.RepeatButton
        {
            Content = new TextBlock { Text = "\uE949", FontFamily = SettingsUi.Icons, FontSize = 11 },
            MinWidth = 34, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(6, 0, 0, 0),
        };
        var plus = new Primitives.RepeatButton
        {
            Content = new TextBlock { Text = "\uE948", FontFamily = SettingsUi.Icons, FontSize = 11 },
            MinWidth = 34, Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(2, 0, 0, 0),
        };
        AutomationProperties.SetName(minus, "-");
        AutomationProperties.SetName(plus, "+");
        // Because Current is re-read on each click, scale 100 followed by plus gives 110, then
        // 120.
        minus.Click += (_, _) => Apply(Current() - step);
        plus.Click += (_, _) => Apply(Current() + step);
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        panel.Children.Add(field);
        panel.Children.Add(minus);
        panel.Children.Add(plus);
        panel.Children.Add(new TextBlock
        {
            Text = unit, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Foreground = SettingsUi.Caption,
        });
        // The accessible name is the settings key itself.
        AutomationProperties.SetName(field, key);
        return panel;
    }

    /// <summary>色行。見本と 16 進値を出し、押すと色の選択ダイアログを開く。</summary>
    private Button ColorWell(string key, string fallback, Action<string>? alsoOnChange)
    {
        // The swatch shows the stored color, and the hex text shows its normalized string.
        var swatch = new Border
        {
            Width = 44, Height = 18, CornerRadius = new CornerRadius(3),
            BorderBrush = SettingsUi.CardBorder, BorderThickness = new Thickness(1),
        };
        var hex = new TextBlock { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                                  FontFamily = new FontFamily("Consolas") };
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(swatch);
        content.Children.Add(hex);
        var button = new Button { Content = content, Padding = new Thickness(8, 4, 10, 4) };
        _fills.Add(() =>
        {
            // Normalize substitutes the fallback, and TryParse's result is ignored; only its RGB
            // outputs are used.
            var value = HudColor.Normalize(Store.ReadString(key, fallback), fallback);
            HudColor.TryParse(value, out var r, out var g, out var b);
            swatch.Background = new SolidColorBrush(Color.FromRgb(r, g, b));
            hex.Text = value;
        });
        button.Click += (_, _) =>
        {
            // The dialog is seeded with the current stored color.
            HudColor.TryParse(HudColor.Normalize(Store.ReadString(key, fallback), fallback),
                out var red, out var green, out var blue);
            // WinForms ColorDialog, disposed by using; FullOpen shows the custom-color section at
            // once.
            using var dialog = new Forms.ColorDialog
            {
                FullOpen = true,
                Color = System.Drawing.Color.FromArgb(red, green, blue),
            };
            // Cancelling leaves the store untouched and skips the callbacks.
            if (dialog.ShowDialog() != Forms.DialogResult.OK)
                return;
            // Builds uppercase "#RRGGBB"; for example, R=255, G=128, B=0 gives "#FF8000".
            var chosen = "#" + dialog.Color.R.ToString("X2", CultureInfo.InvariantCulture)
                             + dialog.Color.G.ToString("X2", CultureInfo.InvariantCulture)
                             + dialog.Color.B.ToString("X2", CultureInfo.InvariantCulture);
            Store.Write(key, chosen, fallback);
            // Runs after the write, so a callback that reads the store sees the new color.
            alsoOnChange?.Invoke(chosen);
            // Comes last, so the refresh sees both the color and any write made by the callback.
            ColorEdited();
        };
        return button;
    }

    /// <summary>
    /// Generic over the stored value; each option's Tag carries that value, and its label is the
    /// display text.
    /// </summary>
    private ComboBox Choices<T>(IEnumerable<(T value, string label)> options, Func<T> current, Action<T> write)
    {
        var box = new ComboBox { MinWidth = 160 };
        foreach (var (value, label) in options)
            box.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        _fills.Add(() =>
        {
            var now = current();
            // Matches items with EqualityComparer; if nothing matches, SelectedItem becomes null
            // and the combo shows blank.
            box.SelectedItem = box.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => i.Tag is T item && EqualityComparer<T>.Default.Equals(item, now));
        });
        // A null selection, or any change made during Fill, is ignored; only user picks call
        // write.
        box.SelectionChanged += (_, _) =>
        {
            if (!_filling && box.SelectedItem is ComboBoxItem { Tag: T value })
                write(value);
        };
        return box;
    }

    /// <summary>
    /// Any value without a case, such as "bottom_center", falls through to the bottom label.
    /// </summary>
    private static string PositionKey(string position) => position switch
    {
        "top_center" => "dictation.settings.appearance.preview.position.top",
        "near_cursor" => "dictation.settings.appearance.preview.position.pointer",
        "custom" => "dictation.common.custom",
        _ => "dictation.settings.appearance.preview.position.bottom",
    };
}
