using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Ralnovia.Core.Localization;
using Ralnovia.Core.Settings;

namespace Ralnovia.App.Settings;

/// <summary>
/// The settings window: a sidebar of panes beside the chosen one, each pane a scrolling column of
/// cards. The window is made when it is shown and dropped when it is closed, so every opening reads
/// the settings afresh; a pane is built the first time it is chosen. Refresh puts the running app's
/// state (keys, model, download, server, HUD) back into whatever has been built.
/// </summary>
internal sealed partial class SettingsWindow
{
    /// <summary>The panes in sidebar order: name, icon glyph and title.</summary>
    private static readonly (string Name, string Glyph, string TitleKey)[] Panes =
    [
        ("appearance", "\uE790", "settings.system.appearance"),
        ("dictation", "\uE720", "windows.settings.pane.dictation"),
        ("keys", "\uE765", "windows.settings.pane.keys"),
        ("dictionary", "\uE82D", "windows.settings.pane.dictionary"),
        ("history", "\uE81C", "windows.settings.pane.history"),
        ("pins", "\uE718", "common.pins"),
        ("server", "\uE753", "windows.settings.pane.server"),
        ("about", "\uE946", "windows.settings.pane.about"),
    ];

    /// <summary>
    /// In the same order as Panes and the sidebar items, so an index here is also a sidebar index
    /// and a Panes index.
    /// </summary>
    public static string[] PaneNames { get; } = Panes.Select(pane => pane.Name).ToArray();

    /// <summary>The languages offered for dictation and for the dictionary, shown by their own names.</summary>
    private static readonly string[] SpokenLanguages =
        ["ja", "en", "zh", "ko", "de", "fr", "es", "it", "pt", "nl", "ru", "pl", "tr", "uk", "vi", "id", "th", "hi", "ar", "sv"];

    private readonly Localizer _l;
    private readonly AppSettings _settings;
    private readonly SettingsHost _host;

    private Window? _window;
    private ListBox _sidebar = null!;
    private Border _page = new();
    private readonly Dictionary<string, UIElement> _built = new(StringComparer.Ordinal);
    /// <summary>
    /// Every fill of the built panes; Refresh runs them all again, and Forget drops them with their
    /// panes.
    /// </summary>
    private readonly List<Action> _fills = [];
    private readonly List<UIElement> _advanced = [];
    private readonly List<KeyMenu> _keys = [];
    private AppearancePane? _appearance;
    private PinsPane? _pins;
    /// <summary>
    /// Not reset by Forget, so a reopened or rebuilt window returns to the last pane.
    /// </summary>
    private string _pane = "appearance";

    /// <summary>True while the controls are set from the settings: their events then write nothing back.</summary>
    private bool _filling;

    public SettingsWindow(Localizer localizer, AppSettings settings, SettingsHost host)
    {
        _l = localizer;
        _settings = settings;
        _host = host;
        // The surfaces take the palette's brushes when they are built, so a flip builds them again.
        Theme.Changed += () => { if (_window != null) Build(_window); };
    }

    public event Action<bool>? VisibilityChanged;
    public event Action<bool>? ActiveChanged;

    public void Show()
    {
        // The Closed handler clears _window, so each Show after a close builds a new window from
        // the current settings.
        if (_window == null) Open();
        var window = _window!;
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Show();
        window.Activate();
    }

    public void Close() => _window?.Close();

    /// <summary>Shows the window at the named pane and returns it.</summary>
    public Window ShowPane(string name)
    {
        Show();
        Select(name);
        return _window!;
    }

    public void Refresh()
    {
        if (_window == null) return;
        // Fills run with _filling set, so the selections they make write nothing back.
        Filling(() => { foreach (var fill in _fills) fill(); });
        _appearance?.Fill();
        foreach (var key in _keys) key.Refresh();
        _pins?.Fill();
    }

    private void Open()
    {
        var window = new Window
        {
            Title = _l.L("common.settings") + " - Ralnovia",
            Width = 900, Height = 680, MinWidth = 680, MinHeight = 460,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        window.IsVisibleChanged += (_, e) => VisibilityChanged?.Invoke((bool)e.NewValue);
        window.Activated += (_, _) => ActiveChanged?.Invoke(true);
        window.Deactivated += (_, _) => ActiveChanged?.Invoke(false);
        window.Closed += (_, _) =>
        {
            // The panes are dropped before the window reference, and the listeners hear of the
            // close only after both.
            Forget();
            _window = null;
            ActiveChanged?.Invoke(false);
            VisibilityChanged?.Invoke(false);
        };
        _window = window;
        Build(window);
    }

    /// <summary>Stops what only lives while its pane is on screen: the HUD preview and key recordings.</summary>
    private void Leave()
    {
        _appearance?.ClosePreview();
        foreach (var key in _keys) key.Cancel();
    }

    /// <summary>Drops the built panes; they are built again when next shown.</summary>
    private void Forget()
    {
        Leave();
        _built.Clear();
        _fills.Clear();
        _advanced.Clear();
        _keys.Clear();
        _appearance = null;
        _pins = null;
    }

    private void Build(Window window)
    {
        // Forget runs first, so a rebuild after a theme change drops the old panes, their fills
        // and key menus, instead of refreshing controls that are no longer shown.
        Forget();
        window.Background = Theme.WindowBackground;
        window.Foreground = Theme.Text;

        _sidebar = new ListBox
        {
            Background = Theme.Sidebar, BorderThickness = new Thickness(0), Padding = new Thickness(6, 12, 6, 8),
        };
        // With no horizontal scrolling, long pane titles wrap instead of widening the sidebar.
        ScrollViewer.SetHorizontalScrollBarVisibility(_sidebar, ScrollBarVisibility.Disabled);
        foreach (var (name, glyph, titleKey) in Panes)
        {
            // The chosen pane is marked with an accent bar, as Windows' own settings do.
            var marker = new Border
            {
                Width = 3, Height = 16, CornerRadius = new CornerRadius(1.5), Background = Theme.Accent,
                Visibility = Visibility.Hidden,
            };
            var item = new ListBoxItem
            {
                Tag = name, Padding = new Thickness(4, 8, 12, 8),
                Content = SettingsUi.Inline(marker,
                    new TextBlock { Text = glyph, FontFamily = SettingsUi.Icons, FontSize = 16 },
                    new TextBlock { Text = _l.L(titleKey), TextWrapping = TextWrapping.Wrap }),
            };
            item.Selected += (_, _) => marker.Visibility = Visibility.Visible;
            item.Unselected += (_, _) => marker.Visibility = Visibility.Hidden;
            _sidebar.Items.Add(item);
        }
        _sidebar.SelectionChanged += (_, _) =>
        {
            // Select sets SelectedIndex back to the same item, which raises no further change, so
            // this does not loop.
            if (_sidebar.SelectedItem is ListBoxItem { Tag: string name }) Select(name);
        };

        // settings_window_mode: the basic window leaves out the cards few people need.
        var mode = new CheckBox
        {
            Content = new TextBlock { Text = _l.L("windows.settings.advanced"), TextWrapping = TextWrapping.Wrap },
            Margin = new Thickness(14, 8, 14, 14),
            IsChecked = _settings.SettingsWindowMode == "advanced",
        };
        RoutedEventHandler modeChanged = (_, _) =>
        {
            // The default passed here matches the basic mode, which is the unchecked state.
            _settings.Store.Write("settings_window_mode", mode.IsChecked == true ? "advanced" : "basic", "basic");
            ShowAdvanced();
        };
        mode.Checked += modeChanged;
        mode.Unchecked += modeChanged;

        var side = new DockPanel { Background = Theme.Sidebar };
        DockPanel.SetDock(mode, Dock.Bottom);
        side.Children.Add(mode);
        side.Children.Add(_sidebar);

        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(new Border
        {
            BorderBrush = Theme.Hairline, BorderThickness = new Thickness(0, 0, 1, 0), Child = side,
        });
        _page = new Border();
        Grid.SetColumn(_page, 1);
        root.Children.Add(_page);
        window.Content = root;
        Select(_pane);
    }

    private void Select(string name)
    {
        // An unknown pane name falls back to the first pane.
        if (!PaneNames.Contains(name)) name = PaneNames[0];
        // The HUD preview is closed only when leaving the appearance pane.
        if (name != _pane && _pane == "appearance") _appearance?.ClosePreview();
        _pane = name;
        // A pane is built the first time it is chosen and kept until Forget.
        if (!_built.TryGetValue(name, out var page)) _built[name] = page = Page(name);
        _page.Child = page;
        // Keeps the sidebar in step when the pane is chosen in code, for example from ShowPane.
        _sidebar.SelectedIndex = Array.IndexOf(PaneNames, name);
    }

    private UIElement Page(string name)
    {
        var body = name switch
        {
            "appearance" => (_appearance = new AppearancePane(_l, _settings, () => _window!)).Build(),
            "dictation" => DictationPage(),
            "keys" => KeysPage(),
            "dictionary" => new DictionaryEditor(_l, _settings, _host.DictionaryFile, SpokenLanguages, NativeName).View,
            "history" => HistoryPage(),
            "pins" => PinsPage(),
            "server" => ServerPage(),
            _ => AboutPage(),
        };
        var column = new StackPanel { Margin = new Thickness(28, 20, 28, 24), MaxWidth = 820 };
        column.Children.Add(new TextBlock
        {
            Text = _l.L(Panes[Array.IndexOf(PaneNames, name)].TitleKey),
            FontSize = 24, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 0, 0, 16),
        });
        column.Children.Add(body);
        // Run after each build so the advanced cards just made take the current mode.
        ShowAdvanced();
        return new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = column,
        };
    }

    private void ShowAdvanced()
    {
        var shown = _settings.SettingsWindowMode == "advanced";
        foreach (var element in _advanced)
            element.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
    }

    private static string NativeName(string code)
    {
        // A code the system does not know is shown as the code itself.
        try { return CultureInfo.GetCultureInfo(code).NativeName; }
        catch (CultureNotFoundException) { return code; }
    }

    // ---- pieces the panes are made of ----------------------------------------------------

    /// <summary>Runs a fill now and again on every Refresh.</summary>
    private void Fill(Action fill)
    {
        // The fill runs once now under filling, then again on every Refresh.
        Filling(fill);
        _fills.Add(fill);
    }

    private void Filling(Action fill)
    {
        // The earlier flag is restored rather than cleared, so a fill nested in another keeps the
        // outer one marked as filling.
        var was = _filling;
        _filling = true;
        try { fill(); }
        finally { _filling = was; }
    }

    /// <summary>A card shown only in the advanced window.</summary>
    private UIElement Advanced(UIElement element)
    {
        _advanced.Add(element);
        return element;
    }

    private static StackPanel Stack(params UIElement[] children)
    {
        var stack = new StackPanel();
        foreach (var child in children) stack.Children.Add(child);
        return stack;
    }

    private static TextBlock Caption() => new()
    {
        FontSize = 12, Foreground = SettingsUi.Caption, TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>A row like SettingsUi.Row whose detail line is a text block that changes.</summary>
    private static UIElement Row(string title, TextBlock detail, UIElement control)
    {
        var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = Stack(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap }, detail);
        text.VerticalAlignment = VerticalAlignment.Center;
        text.Margin = new Thickness(0, 0, 16, 0);
        grid.Children.Add(text);
        if (control is FrameworkElement element) element.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        return grid;
    }

    /// <summary>A choice among values, showing the one <paramref name="current"/> reads.</summary>
    private ComboBox Choice(IEnumerable<(string Value, string Label)> options, Func<string> current, Action<string> write)
    {
        var box = new ComboBox { MinWidth = 200, MaxWidth = 340 };
        foreach (var (value, label) in options) box.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        // If no item's tag equals the current value, the selection is cleared and the box shows
        // nothing.
        Fill(() => box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (string)item.Tag == current()));
        box.SelectionChanged += (_, _) =>
        {
            // Only a change made by the user writes; selections set by a fill are skipped.
            if (!_filling && box.SelectedItem is ComboBoxItem { Tag: string value }) write(value);
        };
        return box;
    }

    /// <summary>A row with a check box for a setting that is on or off.</summary>
    private UIElement ToggleRow(string title, string key, bool fallback)
    {
        var box = new CheckBox();
        AutomationProperties.SetName(box, title);
        Fill(() => box.IsChecked = _settings.Store.ReadBool(key, fallback));
        RoutedEventHandler changed = (_, _) =>
        {
            // The same fallback is passed to the read and the write, so the stored default and the
            // shown default agree.
            if (!_filling) _settings.Store.Write(key, box.IsChecked == true, fallback);
        };
        box.Checked += changed;
        box.Unchecked += changed;
        return SettingsUi.Row(null, title, "", box);
    }
}
