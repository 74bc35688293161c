/*
 * Builds and runs the pins settings pane as a card holding a filter box, a pin grid with an
 * empty-state message in the same cell, and a toolbar. Each rebuild goes through Fill, which reads
 * the store's pinned list, applies the filter, restores the selection by Uid, and then refreshes
 * which buttons are enabled. The Add, Edit, Remove and Move actions each change the HistoryStore
 * and then call Fill again, so the grid is always rebuilt from the store rather than patched.
 * Store changes reach the pane only while it is loaded, because the Changed handler is attached on
 * Loaded and detached on Unloaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Ralnovia.Core.Clipboard;
using Ralnovia.Core.Localization;
using WpfButton = System.Windows.Controls.Button;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace Ralnovia.App.Settings;

/// <summary>設定の「ピン」タブ。ピン留めした項目を並び順 = 貼り付け順のとおりに見せ、追加・表示名の変更・
/// 上下ボタンでの並び替え・ピン解除をする。行には 1 始まりの番号を付け、空のときは追加場所を案内する。
/// フィルター欄は空白区切りの語をすべて含む行だけを表示し、入力中は並び替えできない旨をツールチップで示す。
/// Del / Backspace で解除、Enter / ダブルクリックで編集する。本文を編集できないピンは表示名だけを編集できる。
/// </summary>
internal sealed class PinsPane
{
    private const string ClipboardOwner = "jp.ralnovia.app";

    /// <summary>
    /// One immutable grid row; Position is the zero-based index in the full pinned list, not in the
    /// filtered list, so a filtered view keeps the real order numbers (with pins A, B, C and only C
    /// matching, its Number reads "3").
    /// </summary>
    public sealed class Row
    {
        public Row(int position, ClipEntry entry, string title, string content, bool titleIsName, bool editable)
        {
            Position = position;
            Entry = entry;
            Title = title;
            Content = content;
            TitleIsName = titleIsName;
            Editable = editable;
        }

        public int Position { get; }
        /// <summary>
        /// Shown in the "#" column as a 1-based number formatted with the current culture.
        /// </summary>
        public string Number => (Position + 1).ToString(CultureInfo.CurrentCulture);
        public ClipEntry Entry { get; }
        /// <summary>
        /// Either the pin's display name or, when it has none, the same text as Content;
        /// TitleIsName tells the two cases apart.
        /// </summary>
        public string Title { get; }
        public string Content { get; }
        public bool TitleIsName { get; }
        public bool Editable { get; }
    }

    private readonly Ralnovia.Core.Localization.Localizer _l;
    private readonly Ralnovia.Core.Clipboard.HistoryStore _history;
    private readonly Func<Window?> _owner;
    private readonly string _popupKey;

    private readonly DataGrid _grid;
    private readonly WpfTextBox _filter;
    private readonly System.Windows.Controls.TextBlock _empty;
    private readonly WpfButton _remove;
    private readonly WpfButton _up;
    private readonly WpfButton _down;
    private readonly WpfButton _edit;

    public PinsPane(Localizer localizer, HistoryStore history, Func<Window?> owner, string popupKey)
    {
        _l = localizer;
        _history = history;
        _owner = owner;
        _popupKey = popupKey;
        _filter = new WpfTextBox
        {
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 11, 14, 8)
        };
        AutomationProperties.SetName(_filter, _l.L("settings.pins.filter.placeholder"));
        _filter.ToolTip = _l.L("settings.pins.filter.placeholder");
        // Every keystroke rebuilds the list; this handler is attached before the placeholder
        // handler, so it runs first.
        _filter.TextChanged += delegate
        {
            Fill();
        };
        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            CanUserSortColumns = false,
            CanUserReorderColumns = false,
            SelectionMode = DataGridSelectionMode.Extended,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HorizontalGridLinesBrush = SettingsUi.Hairline,
            BorderThickness = new Thickness(0.0),
            Background = Theme.Card,
            RowBackground = Theme.Card,
            RowHeight = 28.0,
            MinHeight = 200.0,
            MaxHeight = 420.0
        };
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = "#",
            Binding = new Binding("Number"),
            Width = 40.0,
            ElementStyle = CellStyle(TextAlignment.Right, dim: true)
        });
        _grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = _l.L("settings.pins.column.title"),
            Width = 170.0,
            CellTemplate = TitleTemplate()
        });
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = _l.L("settings.pins.column.content"),
            Binding = new Binding("Content"),
            Width = new DataGridLength(1.0, DataGridLengthUnitType.Star),
            ElementStyle = CellStyle(TextAlignment.Left, dim: false)
        });
        _grid.SelectionChanged += delegate
        {
            UpdateButtons();
        };
        // The double-click and Enter paths both call Edit, which does nothing unless exactly one
        // row is selected.
        _grid.MouseDoubleClick += (_, _) => Edit();
        _grid.PreviewKeyDown += (_, e) =>
        {
            // Backspace unpins just like Delete; marking the key handled keeps the grid from also
            // acting on Enter or Delete.
            if (e.Key is Key.Delete or Key.Back)
            {
                Remove();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Return)
            {
                Edit();
                e.Handled = true;
            }
        };
        AutomationProperties.SetName(_grid, _l.L("common.pins"));
        _empty = new System.Windows.Controls.TextBlock
        {
            Foreground = SettingsUi.Caption,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(14, 16, 14, 16)
        };
        // The glyph strings are drawn with the SettingsUi.Icons font; the button's name for screen
        // readers comes from its tooltip text.
        WpfButton add = ToolButton("\uE710", _l.L("settings.pins.add.tip"), delegate
        {
            Add();
        });
        _remove = ToolButton("\uE738", _l.L("settings.pins.remove.tip"), delegate
        {
            Remove();
        });
        _up = ToolButton("\uE74A", _l.L("settings.pins.moveUp.tip"), delegate
        {
            Move(-1);
        });
        _down = ToolButton("\uE74B", _l.L("settings.pins.moveDown.tip"), delegate
        {
            Move(1);
        });
        _edit = SettingsUi.Button(_l.L("settings.pins.edit"), delegate
        {
            Edit();
        });
        _edit.ToolTip = _l.L("settings.pins.edit.tip");
        StackPanel tools = new StackPanel
        {
            Orientation = WpfOrientation.Horizontal,
            Margin = new Thickness(14, 8, 14, 10)
        };
        // The four icon buttons sit at a small even spacing, and the text Edit button follows
        // after a wider gap.
        foreach (WpfButton item in new WpfButton[4] { add, _remove, _up, _down })
        {
            item.Margin = new Thickness(0.0, 0.0, 4.0, 0.0);
            tools.Children.Add(item);
        }
        _edit.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
        tools.Children.Add(_edit);
        // The grid and the empty message share one cell; Fill keeps exactly one of them visible.
        Grid table = new Grid();
        table.Children.Add(_grid);
        table.Children.Add(_empty);
        StackPanel content = new StackPanel();
        System.Windows.Controls.TextBlock placeholder = new System.Windows.Controls.TextBlock
        {
            Text = _l.L("settings.pins.filter.placeholder"),
            Foreground = SettingsUi.Caption,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24, 3, 0, 0)
        };
        _filter.TextChanged += delegate
        {
            placeholder.Visibility = ((_filter.Text.Length == 0) ? Visibility.Visible : Visibility.Collapsed);
        };
        Grid filterBox = new Grid();
        filterBox.Children.Add(_filter);
        filterBox.Children.Add(placeholder);
        content.Children.Add(SettingsUi.Card(filterBox, table, tools));
        View = content;
        Fill();

        // History can change under the pane (the popup pins and unpins): a shown pane follows it.
        Action changed = () => View.Dispatcher.BeginInvoke(Fill);
        // The list is refilled on Loaded so that changes made while the pane was unloaded, and not
        // being followed, show up.
        content.Loaded += (_, _) => { _history.Changed += changed; Fill(); };
        // Detaching on Unloaded stops the store from holding this pane and refilling it after it
        // leaves the tree.
        content.Unloaded += (_, _) => _history.Changed -= changed;
    }

    public UIElement View { get; }

    /// <summary>
    /// Cell style for the text columns: text is trimmed with an ellipsis and vertically centred,
    /// and the dim variant (used by "#") uses the caption brush.
    /// </summary>
    private static System.Windows.Style CellStyle(TextAlignment alignment, bool dim)
    {
        System.Windows.Style style = new System.Windows.Style(typeof(System.Windows.Controls.TextBlock));
        style.Setters.Add(new Setter(System.Windows.Controls.TextBlock.TextAlignmentProperty, alignment));
        style.Setters.Add(new Setter(System.Windows.Controls.TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(6.0, 0.0, 6.0, 0.0)));
        if (dim)
        {
            style.Setters.Add(new Setter(System.Windows.Controls.TextBlock.ForegroundProperty, SettingsUi.Caption));
        }
        return style;
    }

    /// <summary>表示名のない行は、タイトル欄に本文の先頭行を薄い色で示す。</summary>
    private static DataTemplate TitleTemplate()
    {
        FrameworkElementFactory text = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
        text.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new Binding("Title"));
        text.SetValue(System.Windows.Controls.TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        text.SetValue(FrameworkElement.MarginProperty, new Thickness(6.0, 0.0, 6.0, 0.0));
        DataTemplate template = new DataTemplate
        {
            VisualTree = text
        };
        DataTrigger trigger = new DataTrigger
        {
            Binding = new Binding("TitleIsName"),
            Value = false
        };
        trigger.Setters.Add(new Setter(System.Windows.Controls.TextBlock.ForegroundProperty, SettingsUi.Caption));
        template.Triggers.Add(trigger);
        return template;
    }

    private static WpfButton ToolButton(string glyph, string tip, Action action)
    {
        WpfButton button = new WpfButton();
        button.Content = new System.Windows.Controls.TextBlock
        {
            Text = glyph,
            FontFamily = SettingsUi.Icons,
            FontSize = 12.0
        };
        button.MinWidth = 34.0;
        button.Padding = new Thickness(8.0, 5.0, 8.0, 5.0);
        button.ToolTip = tip;
        AutomationProperties.SetName(button, tip);
        button.Click += delegate
        {
            action();
        };
        return button;
    }

    /// <summary>
    /// Whitespace-only text does not count as filtering, matching the word split in Fill, which
    /// drops empty entries.
    /// </summary>
    private bool Filtering => _filter.Text.Trim().Length > 0;

    /// <summary>
    /// Selected rows sorted by Position, so the first and last items are the topmost and bottommost
    /// selected pins, whatever order they were clicked in.
    /// </summary>
    private System.Collections.Generic.List<Row> SelectedRows
    {
        get
        {
            return _grid.SelectedItems
                .OfType<Row>()
                .OrderBy((Row r) => r.Position)
                .ToList();
        }
    }

    /// <summary>
    /// Rebuilds the rows from the store and keeps the selection across the rebuild by matching
    /// entry Uids, because the new Row objects are not the old ones.
    /// </summary>
    public void Fill()
    {
        HashSet<string> keep = SelectedRows.Select((Row r) => r.Entry.Uid).ToHashSet();
        // Splitting on a null separator splits on any whitespace; with no words, All is true and
        // every pin is shown.
        string[] words = _filter.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        List<Row> rows = _history.Pinned().Select((entry, index) => new
        {
            entry,
            index
        }).Where(item =>
            {
                string haystack = item.entry.Haystack(null);
                // Each word must occur somewhere in the entry's Haystack text, ignoring case under
                // the current culture, so "foo bar" matches only entries that contain both.
                return words.All((string w) => haystack.Contains(w, StringComparison.CurrentCultureIgnoreCase));
            })
            .Select(item =>
            {
                // Only "text" entries with non-null Text are editable; all others show the
                // localized non-editable label as their content.
                bool editable = item.entry.Kind == "text" && item.entry.Text != null;
                string text = (editable ? OneLine(item.entry.Text!) : _l.L("settings.pins.nonEditable"));
                string? name = item.entry.Pin?.DisplayName;
                return new Row(item.index, item.entry, string.IsNullOrEmpty(name) ? text : name, text, !string.IsNullOrEmpty(name), editable);
            })
            .ToList();
        _grid.ItemsSource = rows;
        foreach (Row match in rows.Where((Row r) => keep.Contains(r.Entry.Uid)))
        {
            _grid.SelectedItems.Add(match);
        }
        // With no filter, the empty hint is formatted with the popup key and "Ctrl+D" as
        // arguments.
        _empty.Text = (Filtering ? _l.L("settings.pins.emptyFiltered") : _l.L("settings.pins.empty", _popupKey, "Ctrl+D"));
        _empty.Visibility = ((rows.Count == 0) ? Visibility.Visible : Visibility.Collapsed);
        _grid.Visibility = ((rows.Count == 0) ? Visibility.Collapsed : Visibility.Visible);
        UpdateButtons();
    }

    /// <summary>
    /// Flattens text for a single grid line: CR, LF and tab each become a space, so "a\r\nb"
    /// becomes "a  b", and anything over 120 characters is cut to 120 plus an ellipsis.
    /// </summary>
    private static string OneLine(string text)
    {
        const int PreviewCharacters = 120;
        string result = text.Replace('\r', ' ').Replace('\n', ' ')
            .Replace('\t', ' ');
        if (result.Length <= PreviewCharacters)
        {
            return result;
        }
        return result.Substring(0, PreviewCharacters) + "…";
    }

    /// <summary>
    /// Up needs a selected pin above index 0, and down needs one below the last index. With 5 pins
    /// and positions 1 and 4 selected, up is enabled and down is not, since 4 equals 5 − 1.
    /// </summary>
    private void UpdateButtons()
    {
        System.Collections.Generic.List<Row> rows = SelectedRows;
        int pinned = _history.Pinned().Count;
        _remove.IsEnabled = rows.Count > 0;
        _edit.IsEnabled = rows.Count == 1;
        // While filtering, both move buttons are disabled, because the visible rows do not show
        // which pins they would swap with.
        _up.IsEnabled = !Filtering && rows.Count > 0 && rows[0].Position > 0;
        _down.IsEnabled = !Filtering && rows.Count > 0 && rows[^1].Position < pinned - 1;
        string? disabled = (Filtering ? _l.L("settings.pins.reorderDisabled.tip") : null);
        _up.ToolTip = disabled ?? _l.L("settings.pins.moveUp.tip");
        _down.ToolTip = disabled ?? _l.L("settings.pins.moveDown.tip");
        // Tooltips stay visible on the disabled move buttons so the reason they are disabled can
        // still be read.
        ToolTipService.SetShowOnDisabled(_up, true);
        ToolTipService.SetShowOnDisabled(_down, true);
    }

    private void Move(int offset)
    {
        System.Collections.Generic.List<Row> rows = SelectedRows;
        if (!Filtering && rows.Count != 0)
        {
            // Positions are passed in ascending order together with −1 or +1; Fill then restores
            // the moved selection by Uid.
            _history.MovePins(rows.Select((Row r) => r.Position).ToList(), offset);
            Fill();
        }
    }

    private void Add()
    {
        // Clearing the filter raises TextChanged and refills the list, so the new pin cannot be
        // filtered out before Select looks for it.
        _filter.Text = "";
        PinEditor editor = new PinEditor(_l, _owner(), true, "", "", true);
        if (editor.ShowDialog().GetValueOrDefault())
        {
            // The returned index is used as a Position in Select; if no row has that position, the
            // selection is left as it is.
            int position = _history.AddPinnedText(editor.Body!, editor.NameText, ClipboardOwner);
            Fill();
            Select(position);
        }
    }

    private void Select(int position)
    {
        if (_grid.ItemsSource is System.Collections.Generic.List<Row> source)
        {
            Row? row = source.FirstOrDefault((Row r) => r.Position == position);
            if (row != null)
            {
                _grid.SelectedItems.Clear();
                _grid.SelectedItem = row;
                _grid.ScrollIntoView(row);
            }
        }
    }

    /// <summary>
    /// Edits exactly one pin. File pins open with their path list as a read-only body, so only the
    /// name can change.
    /// </summary>
    private void Edit()
    {
        System.Collections.Generic.List<Row> rows = SelectedRows;
        if (rows.Count != 1)
        {
            return;
        }
        Row target = rows[0];
        string uid = target.Entry.Uid;
        string? body = (target.Editable ? target.Entry.Text : FileSummary(target.Entry));
        PinEditor editor = new PinEditor(_l, _owner(), false, target.Entry.Pin?.DisplayName ?? "", body, target.Editable);
        // The loop reopens the editor, keeping what was typed, each time the user declines to save
        // a body that duplicates another pin.
        while (editor.ShowDialog().GetValueOrDefault())
        {
            // The index is looked up again by Uid after the dialog closes, because the store may
            // have changed meanwhile; if the pin is gone, nothing is saved.
            int position = _history.Pinned().ToList().FindIndex((ClipEntry e) => e.Uid == uid);
            if (position < 0)
            {
                return;
            }
            // A null body is passed to UpdatePinned for non-editable pins, and the duplicate check
            // is skipped for them.
            string? newBody = (target.Editable ? editor.Body : null);
            ClipEntry? conflict = ((newBody == null) ? null : _history.PinnedConflict(position, newBody));
            if (conflict != null)
            {
                string? name = conflict.Pin?.DisplayName;
                if (name == null)
                {
                    name = conflict.Text ?? "";
                }
                // The conflicting pin is shown by its display name, or by its text when the name
                // is null, flattened by OneLine and then cut to 40 characters plus an ellipsis.
                string preview = OneLine(name);
                if (preview.Length > 40)
                {
                    preview = preview.Substring(0, 40) + "…";
                }
                // A nonzero answer means the user did not confirm, so the editor is reopened;
                // confirming falls through and saves the body anyway.
                if (SettingsUi.Ask(_owner(), _l.L("settings.pins.duplicateBody.title", preview), _l.L("settings.pins.duplicateBody.body"), _l.L("settings.pins.duplicateBody.confirm"), _l.L("common.cancel")) != 0)
                {
                    editor = new PinEditor(_l, _owner(), false, editor.NameText, editor.Body, true);
                    continue;
                }
            }
            _history.UpdatePinned(position, newBody, editor.NameText);
            Fill();
            break;
        }
    }

    /// <summary>
    /// Joins one line per file, using the path and falling back to the name when the path is null;
    /// null Files gives an empty string.
    /// </summary>
    private string FileSummary(ClipEntry entry)
    {
        IEnumerable<string> paths = (entry.Files ?? new List<FileElement>()).Select((FileElement f) => f.Path ?? f.Name);
        return string.Join("\n", paths);
    }

    private void Remove()
    {
        System.Collections.Generic.List<Row> rows = SelectedRows;
        if (rows.Count != 0)
        {
            // Only pins that have a display name are listed; if none of the selected pins has one,
            // they are unpinned without asking.
            List<string> names = rows.Select((Row r) => r.Entry.Pin?.DisplayName).Where((string? n) => !string.IsNullOrEmpty(n)).Select((string? n) => n!).ToList();
            if (names.Count > 0)
            {
                string title;
                string body;
                if (rows.Count == 1)
                {
                    title = _l.L("common.unpin.title", names[0]);
                    body = _l.L("common.unpin.body");
                }
                else
                {
                    // At most three names are quoted and joined; with more, the nameMore text adds
                    // how many were left out (five names show three plus 2).
                    string listed = string.Join(_l.L("settings.pins.nameSeparator"), names.Take(3).Select((string n) => _l.L("settings.pins.nameQuote", n)));
                    if (names.Count > 3)
                    {
                        listed = _l.L("settings.pins.nameMore", listed, names.Count - 3);
                    }
                    // The title counts every selected row, while the body counts only the named
                    // ones.
                    title = _l.L("settings.pins.unpinMany.title", rows.Count);
                    body = _l.L("settings.pins.unpinMany.body", names.Count, listed);
                }
                if (SettingsUi.Ask(_owner(), title, body, _l.L("common.unpin.confirm"), _l.L("common.cancel")) != 0)
                {
                    return;
                }
            }
            // All selected positions go to Unpin in a single call, and Fill then drops the removed
            // rows.
            _history.Unpin(rows.Select((Row r) => r.Position));
            Fill();
        }
    }
}
