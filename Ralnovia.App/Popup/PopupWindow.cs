/*
 * Builds a borderless, topmost WPF page that lists clipboard history from a HistoryStore, filtered
 * by the search text and, optionally, to pinned entries only. Focus stays in the search box, so
 * OnSearchKey turns keystrokes into selection moves, pin toggles, deletions and paste-by-ordinal
 * on the list. Picking a row hides the page first, then hands the entry and the value given to
 * ShowFor to the chooser delegate. Losing activation hides the page unless an unpin confirmation
 * is open, which _asking tracks. Every Reload rebuilds all rows, and RedrawStars repaints each
 * row's star or ordinal from its hover, selection and pin state and from the Ctrl state.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Ralnovia.App.Settings;
using Ralnovia.Core.Clipboard;
using Ralnovia.Core.Localization;
using Ralnovia.Core.Seams;

namespace Ralnovia.App.Popup;

/// <summary>
/// The clipboard-history page. It closes itself as soon as it loses activation.
/// </summary>
[UnverifiedOnWindows("P1")]
[UnverifiedOnWindows("P2")]
[UnverifiedOnWindows("I2")]
public sealed class PopupWindow
{
    /// <summary>
    /// RowTitle keeps at most this many characters and then appends an ellipsis, so a title is at
    /// most 121 characters long.
    /// </summary>
    private const int RowCharacters = 120;
    /// <summary>
    /// The filled glyph marks pinned rows and the active pins filter, and the outline glyph marks
    /// hovered or selected unpinned rows and the inactive filter.
    /// </summary>
    private const string StarFilled = "\uE735";
    private const string StarOutline = "\uE734";

    private readonly Localizer _localizer;
    private readonly HistoryStore _history;
    /// <summary>
    /// Receives the picked entry and, from a row pick, the value stored in _previous; the context
    /// menu's paste passes IntPtr.Zero instead.
    /// </summary>
    private readonly Action<ClipEntry, nint> _choose;
    /// <summary>
    /// Read by ApplyLook on every ShowFor, so a changed strength takes effect the next time the
    /// page opens.
    /// </summary>
    private readonly Func<double> _backgroundStrength;

    private readonly Window _window;
    private readonly Border _frame;
    private readonly TextBox _search;
    private readonly ListBox _list;
    private readonly TextBlock _empty;
    private readonly Button _filter;

    /// <summary>
    /// Set on each ShowFor and handed unchanged to the chooser.
    /// </summary>
    private nint _previous;
    /// <summary>
    /// Guards Close against re-entry: Hide can deactivate the window, whose handler calls Close
    /// again, and the nested call returns at once.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// True only while ConfirmUnpin's dialog is open, so the Deactivated handler leaves the page
    /// up.
    /// </summary>
    private bool _asking;
    /// <summary>
    /// Chooses whether Reload reads Pinned() or Snapshot(); ShowFor resets it to false.
    /// </summary>
    private bool _pinsOnly;
    /// <summary>
    /// Set when a Ctrl key goes down in the search box and recomputed on every key release in the
    /// window.
    /// </summary>
    private bool _ctrlHeld;

    public PopupWindow(Localizer localizer, HistoryStore history, Action<ClipEntry, nint> choose,
        Func<double> backgroundStrength)
    {
        _localizer = localizer;
        _history = history;
        _choose = choose;
        _backgroundStrength = backgroundStrength;

        _search = new TextBox
        {
            FontSize = 15,
            Padding = new Thickness(8, 6, 8, 6),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Background = Brushes.Transparent,
            ToolTip = localizer.L("popup.searchField.placeholder"),
        };
        // Each edit to the search text rebuilds the whole list.
        _search.TextChanged += (_, _) => Reload();
        _search.PreviewKeyDown += OnSearchKey;

        _list = new ListBox
        {
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);

        // A press on a star is mutating; select-then-paste happens on release and only on a row.
        _list.PreviewMouseLeftButtonUp += (_, args) =>
        {
            // This preview handler runs before the star's own release handler, so without this
            // check a click on a star would also paste the row.
            if (args.OriginalSource is System.Windows.FrameworkElement { Tag: "star" })
            {
                return;
            }
            // A release over a gap or the scroll bar finds no ListBoxItem and pastes nothing.
            if (ItemUnder(args) is ListBoxItem)
            {
                ChooseSelected();
            }
        };
        _list.SelectionChanged += (_, _) => RedrawStars();
        // An empty menu is needed so there is something to open; FillContextMenu refills it from
        // the current selection each time.
        _list.ContextMenu = new System.Windows.Controls.ContextMenu();
        _list.ContextMenuOpening += (_, _) => FillContextMenu();

        _empty = new TextBlock
        {
            Text = localizer.L("popup.historyList.emptyPins"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 40, 0, 0),
        };

        // The second argument fills the shortcut into the localized tooltip.
        _filter = IconButton(StarOutline,
            localizer.L("popup.header.pinFilter.tip", "Ctrl+F"),
            localizer.L("popup.header.pinFilter.a11y"));
        _filter.Click += (_, _) => TogglePinsOnly();

        var settings = IconButton("\uE713",
            localizer.L("common.settings"), localizer.L("common.settings"));
        // The page hides before listeners react to the settings request.
        settings.Click += (_, _) => { Close(); SettingsRequested?.Invoke(); };

        var header = new DockPanel();
        // With the default LastChildFill, settings sits at the far right, the filter to its left,
        // and the search box fills the rest.
        DockPanel.SetDock(settings, Dock.Right);
        DockPanel.SetDock(_filter, Dock.Right);
        header.Children.Add(settings);
        header.Children.Add(_filter);
        header.Children.Add(_search);

        // The grid places the empty-pins message in the same cell as the list, on top of it.
        var content = new Grid();
        content.Children.Add(_list);
        content.Children.Add(_empty);

        var stack = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        stack.Children.Add(header);
        stack.Children.Add(content);

        _frame = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6),
            Child = stack,
        };

        _window = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Topmost = true,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize,
            Width = 520,
            Height = 420,
            Content = _frame,
        };
        _window.Deactivated += (_, _) =>
        {
            // An asking dialog is owned by us but isn't us; it must not end the page.
            if (!_asking)
            {
                Close();
            }
        };
        _window.IsVisibleChanged += (_, _) => VisibilityChanged?.Invoke(_window.IsVisible);
        // On any key release, Ctrl is read from the live modifiers, so letting go of Ctrl turns
        // ordinals back into stars.
        _window.PreviewKeyUp += (_, args) => CtrlHeld(Keyboard.Modifiers.HasFlag(ModifierKeys.Control));

        // History can change under an open page; an open page follows it.
        _history.Changed += () => _window.Dispatcher.BeginInvoke(() =>
        {
            if (_window.IsVisible)
            {
                Reload();
            }
        });
    }

    /// <summary>Raised when the page is shown or hidden.</summary>
    public event Action<bool>? VisibilityChanged;

    /// <summary>Raised when the settings button is clicked.</summary>
    public event Action? SettingsRequested;

    /// <summary>A header icon: the icon font at one size, no label. Named for
    /// UI automation because there is no text to fall back on.</summary>
    private static Button IconButton(string glyph, string tip, string name)
    {
        var button = new Button
        {
            Content = glyph,
            FontFamily = SettingsUi.Icons,
            FontSize = 15,
            Width = 32,
            Height = 32,
            Margin = new Thickness(6, 0, 0, 0),
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            ToolTip = tip,
            Focusable = false,
        };
        // Screen readers get this name because the button's content is only an icon glyph.
        AutomationProperties.SetName(button, name);
        return button;
    }

    /// <summary>Shows the page on the screen under the mouse. <paramref name="previous"/>
    /// is handed to the chooser when a row is picked.</summary>
    public void ShowFor(nint previous)
    {
        _previous = previous;
        // Clearing the text can fire TextChanged and a Reload; the explicit Reload below still
        // runs after _pinsOnly is reset.
        _search.Text = "";
        _pinsOnly = false;
        _ctrlHeld = false;
        ApplyLook();
        Reload();
        // Placement happens before Show so the window appears in place.
        PlaceUnderMouse();
        _window.Show();
        _window.Activate();
        _search.Focus();
    }

    private void ApplyLook()
    {
        _frame.Background = Theme.PopupBackground(_backgroundStrength());
        _frame.BorderBrush = Theme.PopupBorder;
        _window.Foreground = Theme.Text;
        _search.Foreground = Theme.Text;
        _empty.Foreground = Theme.Caption;
    }

    private void PlaceUnderMouse()
    {
        // Example: a working area at 0,0 of 3840 by 2160 pixels at scale 2 gives 1920 by 1080
        // units, so Left is (1920 - 520) / 2 = 700 and Top is (1080 - 420) / 3 = 220, centred
        // horizontally and a third of the way down.
        var screen = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea;
        // The working area is in device pixels; the window is placed in WPF units.
        var scale = System.Windows.Media.VisualTreeHelper.GetDpi(_window).DpiScaleX;
        _window.Left = screen.Left / scale + (screen.Width / scale - _window.Width) / 2;
        _window.Top = screen.Top / scale + (screen.Height / scale - _window.Height) / 3;
    }

    private void Close()
    {
        if (_closing)
        {
            return;
        }
        _closing = true;
        _window.Hide();
        _closing = false;
    }

    // --- list ---

    private void Reload()
    {
        var query = _search.Text;
        // The selection is remembered by Uid so it survives the rebuild.
        var keep = Selected?.Uid;
        var rows = (_pinsOnly ? _history.Pinned() : _history.Snapshot())
            .Where(e => SearchFold.Matches(e.Haystack(null), query))
            .ToList();

        _list.Items.Clear();
        foreach (var entry in rows)
        {
            _list.Items.Add(MakeRow(entry));
        }
        // Without a remembered entry, or when it is no longer listed, FindIndex's -1 is raised to
        // 0 and the first row is selected.
        var index = keep is null ? 0 : Math.Max(0, rows.FindIndex(e => e.Uid == keep));
        if (_list.Items.Count > 0)
        {
            _list.SelectedIndex = Math.Min(index, _list.Items.Count - 1);
        }

        // The message appears only for an empty pins filter; an empty search on the main list
        // shows a blank list.
        _empty.Visibility = _pinsOnly && rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _filter.Content = _pinsOnly ? StarFilled : StarOutline;
        // The filter uses the same gold as a pinned star while it is active.
        _filter.Foreground = _pinsOnly ? new SolidColorBrush(Color.FromRgb(0xf2, 0xb7, 0x05)) : Theme.Caption;
        RedrawStars();
    }

    private ListBoxItem MakeRow(ClipEntry entry)
    {
        // The star is always present and clickable, even when it draws nothing,
        // so a pin toggle lands on the row it was read from. Under Ctrl the
        // row's ordinal is drawn in its place.
        var star = new TextBlock
        {
            FontFamily = SettingsUi.Icons,
            FontSize = 13,
            Width = 22,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Tag = "star",
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
        };
        // Clicking a star first selects its own row (star, then DockPanel, then ListBoxItem), so
        // the toggle acts on that row; Handled stops the click from travelling further.
        star.MouseLeftButtonUp += (_, args) =>
        {
            if (star.Parent is System.Windows.FrameworkElement { Parent: ListBoxItem row })
            {
                _list.SelectedItem = row;
            }
            TogglePinOfSelection();
            args.Handled = true;
        };

        var title = new TextBlock
        {
            Text = RowTitle(entry),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var panel = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(star, Dock.Right);
        panel.Children.Add(star);
        panel.Children.Add(title);

        var item = new ListBoxItem { Content = panel, Tag = entry };
        // The accessible name is the truncated title.
        AutomationProperties.SetName(item, title.Text);
        // Hover needs repainting in one place — the rows do not know the
        // gesture is on, the page does.
        item.MouseEnter += (_, _) => RedrawStars();
        // Enter and leave both repaint, so an unpinned row's outline star appears only while the
        // pointer is over it.
        item.MouseLeave += (_, _) => RedrawStars();
        return item;
    }

    /// <summary>Draws each row's star, or its ordinal while Ctrl is held.</summary>
    private void RedrawStars()
    {
        for (var index = 0; index < _list.Items.Count; index++)
        {
            if (_list.Items[index] is not ListBoxItem { Tag: ClipEntry entry } item)
            {
                continue;
            }
            // The star is the panel's first child because MakeRow adds it before the title.
            if (item.Content is not DockPanel { Children: [TextBlock star, ..] })
            {
                continue;
            }
            // Only the first nine rows show ordinals, matching Ctrl+1 through Ctrl+9.
            if (_ctrlHeld && index < 9)
            {
                star.FontFamily = _window.FontFamily;
                star.Text = (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                star.Foreground = Theme.Caption;
                star.ToolTip = null;
            }
            else
            {
                star.FontFamily = SettingsUi.Icons;
                var pinned = entry.IsPinned;
                star.Text = pinned ? StarFilled
                    : item.IsMouseOver || item.IsSelected ? StarOutline : "";
                star.Foreground = pinned ? new SolidColorBrush(Color.FromRgb(0xf2, 0xb7, 0x05)) : Theme.Caption;
                var verb = _localizer.L(pinned ? "popup.historyItem.unpin.a11y" : "popup.historyItem.pin.a11y");
                star.ToolTip = _localizer.L("popup.historyItem.star.tip", verb, "Ctrl+D");
                AutomationProperties.SetName(star, verb);
            }
        }
    }

    /// <summary>The one-line render of a row: the pin's caption first, if any,
    /// then the copied text.</summary>
    private string RowTitle(ClipEntry entry)
    {
        // The title falls back from the text to the first file's name, then to an empty string.
        var copied = entry.Text ?? entry.Files?.FirstOrDefault()?.Name ?? "";
        var caption = entry.Pin?.DisplayName;
        // Flatten line breaks and tabs so the title stays on one line.
        var line = (string.IsNullOrEmpty(caption) ? copied : caption + " — " + copied)
            .Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ');
        // Example: a 130-character line becomes its first 120 characters plus "…".
        return line.Length <= RowCharacters ? line : line[..RowCharacters] + "…";
    }

    private void CtrlHeld(bool held)
    {
        // Holding Ctrl repeats key-down events, and this check keeps each repeat from repainting
        // every row.
        if (held == _ctrlHeld)
        {
            return;
        }
        _ctrlHeld = held;
        RedrawStars();
    }

    /// <summary>Keys arrive here because focus stays in the search field; the
    /// selection lives in the list.</summary>
    private void OnSearchKey(object sender, KeyEventArgs e)
    {
        // Keys consumed by an input method's composition are left to the text box.
        if (e.Key == Key.ImeProcessed)
        {
            return;
        }
        var control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        // With Alt involved, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        if (key is Key.LeftCtrl or Key.RightCtrl)
        {
            CtrlHeld(true);
            return;
        }
        if (control && key is >= Key.D1 and <= Key.D9)
        {
            // D1 through D9 are consecutive in the Key enum, so Ctrl+3 gives index 2; only top-row
            // digits match, not the numpad.
            PasteRow((int)key - (int)Key.D1);
            e.Handled = true;
            return;
        }
        if (control && key == Key.D)
        {
            TogglePinOfSelection();
            e.Handled = true;
            return;
        }
        if (control && key == Key.F)
        {
            TogglePinsOnly();
            e.Handled = true;
            return;
        }
        switch (key)
        {
            case Key.Escape:
                Close();
                e.Handled = true;
                break;
            case Key.Enter:
                ChooseSelected();
                e.Handled = true;
                break;
            case Key.Down:
                Move(1);
                e.Handled = true;
                break;
            case Key.Up:
                Move(-1);
                e.Handled = true;
                break;
            // Only the Ctrl chords delete; plain Delete and Backspace fall through and edit the
            // search text.
            case Key.Delete when control:
            case Key.Back when control:
                DeleteSelected();
                e.Handled = true;
                break;
        }
    }

    private void Move(int delta)
    {
        var count = _list.Items.Count;
        if (count == 0)
        {
            return;
        }
        // Clamping keeps Up on the first row and Down on the last; with no selection, index -1
        // plus 1 gives row 0 and -1 minus 1 clamps to 0.
        _list.SelectedIndex = Math.Clamp(_list.SelectedIndex + delta, 0, count - 1);
        _list.ScrollIntoView(_list.Items[_list.SelectedIndex]);
    }

    private static object? ItemUnder(MouseButtonEventArgs args)
    {
        var source = args.OriginalSource as DependencyObject;
        // Walks visual parents from the element under the pointer until a ListBoxItem or the top
        // of the tree, where it returns null.
        while (source is not null and not ListBoxItem)
        {
            source = VisualTreeHelper.GetParent(source);
        }
        return source;
    }

    private ClipEntry? Selected => (_list.SelectedItem as ListBoxItem)?.Tag as ClipEntry;

    private void ChooseSelected()
    {
        if (Selected is not { } entry)
        {
            return;
        }
        var previous = _previous;
        // The page is hidden before the chooser runs.
        Close();
        _choose(entry, previous);
    }

    /// <summary>Ctrl+1..9 paste the visible rows in order.</summary>
    private void PasteRow(int index)
    {
        // Ctrl+digit beyond the number of visible rows does nothing.
        if (index < 0 || index >= _list.Items.Count)
        {
            return;
        }
        _list.SelectedIndex = index;
        ChooseSelected();
    }

    private void TogglePinsOnly()
    {
        _pinsOnly = !_pinsOnly;
        Reload();
        // Clicking the filter button would not take focus anyway, since header buttons are not
        // focusable; this keeps typing in the search box.
        _search.Focus();
    }

    private void TogglePinOfSelection()
    {
        // Pinning never asks; only ConfirmUnpin can cancel, and only for a captioned pin.
        if (Selected is not { } entry || !ConfirmUnpin(entry))
        {
            return;
        }
        _history.TogglePin(entry.Uid);
    }

    /// <summary>Unpinning a pin that has a caption asks first; one without a
    /// caption goes on the spot.</summary>
    private bool ConfirmUnpin(ClipEntry entry)
    {
        // This also returns true for unpinned entries, since they have no Pin, so pinning goes
        // ahead at once.
        if (string.IsNullOrEmpty(entry.Pin?.DisplayName))
        {
            return true;
        }
        // The dialog takes activation from the page, and without this flag the Deactivated handler
        // would hide the page behind it.
        _asking = true;
        try
        {
            // Ask returns the index of the button pressed, so 0 is the confirm button and anything
            // else cancels.
            return SettingsUi.Ask(_window,
                _localizer.L("common.unpin.title", entry.Pin!.DisplayName!),
                _localizer.L("common.unpin.body"),
                new[] { _localizer.L("common.unpin.confirm"), _localizer.L("common.cancel") }) == 0;
        }
        finally
        {
            // Activation and focus come back to the page whether the dialog was confirmed,
            // cancelled or threw.
            _asking = false;
            _window.Activate();
            _search.Focus();
        }
    }

    /// <summary>On the main list this removes the entry's content from history;
    /// on the pins filter it unpins.</summary>
    private void DeleteSelected()
    {
        if (Selected is not { } entry)
        {
            return;
        }
        // On the pins filter, delete means unpin, with the same confirmation as the star.
        if (_pinsOnly)
        {
            if (ConfirmUnpin(entry))
            {
                _history.TogglePin(entry.Uid);
            }
            return;
        }
        // The main list removes by the entry's Cid, while pin toggles go by Uid.
        _history.Remove(entry.Cid);
    }

    private void FillContextMenu()
    {
        // Entries are rebuilt on each opening, so labels follow the current selection and filter.
        var menu = _list.ContextMenu!;
        menu.Items.Clear();
        if (Selected is not { } entry)
        {
            return;
        }

        var paste = new MenuItem { Header = _localizer.L("popup.contextMenu.copy") };
        // The context menu's paste hands IntPtr.Zero to the chooser rather than _previous.
        paste.Click += (_, _) => { Close(); _choose(entry, IntPtr.Zero); };

        var pin = new MenuItem
        {
            Header = _localizer.L(entry.IsPinned ? "popup.contextMenu.removePin" : "popup.contextMenu.addPin"),
            InputGestureText = "Ctrl+D",
        };
        // The toggle reads the selection when clicked, and the right-click that opened the menu
        // leaves the same row selected.
        pin.Click += (_, _) => TogglePinOfSelection();

        var delete = new MenuItem
        {
            Header = _localizer.L(_pinsOnly ? "popup.contextMenu.removePin" : "popup.contextMenu.delete"),
            // The same chord on both faces: it removes what the page is showing.
            InputGestureText = "Ctrl+Delete",
        };
        delete.Click += (_, _) => DeleteSelected();

        menu.Items.Add(paste);
        menu.Items.Add(new Separator());
        menu.Items.Add(pin);
        menu.Items.Add(new Separator());
        menu.Items.Add(delete);
    }
}
