/*
 * Builds a WPF panel that edits a correction dictionary for one language at a time, as grid rows
 * of correct text, misheard text and an enabled flag. The constructor picks the language from the
 * settings store, falling back to the folded spoken language. It then builds the language picker,
 * filter box, grid and buttons, and calls Load. Load parses that language's file into rows and
 * keeps the file's comments. Save cleans the rows, drops empty entries and serializes them behind
 * the kept comments, writing through a temporary file only when the result differs from the file
 * on disk. The _loading and _unread flags block Save during a reload and after a failed read, and
 * Count keeps the counter and the empty message in step with the filtered view.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using Ralnovia.Core.Localization;
using Ralnovia.Core.Logging;
using Ralnovia.Core.Settings;
using Ralnovia.Core.Text;

namespace Ralnovia.App.Settings;

/// The correction dictionary, one per language, edited as rows.
///
/// The file keeps what a row cannot hold, its comments, and the rows are
/// written back behind them, only ever when they have changed.
internal sealed class DictionaryEditor
{
    private readonly Localizer _l;
    private readonly AppSettings _settings;
    /// <summary>
    /// Maps a language code to its dictionary file path; Path calls it on each use, so once
    /// _language changes every read and write goes to the new language's file.
    /// </summary>
    private readonly Func<string, string> _file;
    private readonly ObservableCollection<Row> _rows = [];
    private readonly ICollectionView _view;
    private readonly DataGrid _grid;
    private readonly TextBox _filter;
    private readonly TextBlock _count;
    private readonly TextBlock _empty;
    /// <summary>
    /// Comment lines of the loaded file, written back ahead of the rows on every save.
    /// </summary>
    private IReadOnlyList<string> _comments = [];
    private string _language;
    /// <summary>
    /// True while Load clears and refills _rows, so a Save reached in that window returns without
    /// writing a half-filled list.
    /// </summary>
    private bool _loading;
    private bool _unread;                 // the file is there but could not be read; never written over

    public DictionaryEditor(
        Localizer localizer, AppSettings settings, Func<string, string> file,
        IReadOnlyList<string> languages, Func<string, string> nativeName)
    {
        _l = localizer;
        _settings = settings;
        _file = file;
        var spoken = AppSettings.FoldedLanguageCode(settings.SpokenLanguage);
        _language = settings.Store.ReadString("dictionary_target_language", spoken);
        // An empty stored value also falls back to the spoken language, e.g. a stored "" becomes
        // the folded spoken code.
        if (_language.Length == 0) _language = spoken;

        // Selects which language's dictionary is edited.
        var language = new ComboBox { MinWidth = 160 };
        // The current language is appended when it is not offered, so a stored code outside the
        // list still shows and stays selected.
        var selectable = languages.Contains(_language) ? languages : languages.Append(_language);
        foreach (var code in selectable)
        {
            var option = new ComboBoxItem { Content = nativeName(code) + " (" + code + ")", Tag = code };
            language.Items.Add(option);
            if (code == _language) language.SelectedItem = option;
        }
        language.SelectionChanged += (_, _) =>
        {
            // Ignores a cleared selection and a reselection of the current language, so nothing is
            // saved or reloaded for them.
            if (language.SelectedItem is not ComboBoxItem { Tag: string code } || code == _language) return;
            Save();                               // never into the language it was left in
            // The order matters: Save runs while Path still points at the old language, and only
            // then are the language switched, stored and loaded.
            _language = code;
            _settings.Store.Write("dictionary_target_language", code, spoken);
            Load();
        };
        AutomationProperties.SetName(language, _l.L("dictation.settings.dictionary.target"));

        _filter = new TextBox { MinWidth = 200, VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(_filter, _l.L("dictation.settings.dictionary.filter"));
        // Refresh reruns the filter over every row, then Count updates the shown-of-all text.
        _filter.TextChanged += (_, _) => { _view.Refresh(); Count(); };

        _view = CollectionViewSource.GetDefaultView(_rows);
        // A blank or whitespace-only filter shows every row; otherwise a row shows when either
        // text contains the trimmed needle ignoring case, e.g. "colour" matches a Misheard of
        // "Colours".
        _view.Filter = item => _filter.Text.Trim() is not { Length: > 0 } needle
            || item is Row row
               && (row.Correct.Contains(needle, StringComparison.CurrentCultureIgnoreCase)
                   || row.Misheard.Contains(needle, StringComparison.CurrentCultureIgnoreCase));

        _grid = new DataGrid
        {
            ItemsSource = _view,
            AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HorizontalGridLinesBrush = SettingsUi.Hairline,
            BorderThickness = new Thickness(0),
            Background = Theme.Card, RowBackground = Theme.Card,
            SelectionMode = DataGridSelectionMode.Single,
            MinHeight = 240, MaxHeight = 420,
        };
        // With LostFocus, typed text reaches the Row only when the cell loses focus, which is why
        // saves are deferred.
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = _l.L("dictation.settings.dictionary.column.correct"),
            Binding = new Binding("Correct") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
        });
        _grid.Columns.Add(new DataGridTextColumn
        {
            Header = _l.L("dictation.settings.dictionary.column.misheard"),
            Binding = new Binding("Misheard") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
        });
        // PropertyChanged commits a checkbox toggle to the Row at once, without waiting for focus
        // to leave.
        _grid.Columns.Add(new DataGridCheckBoxColumn
        {
            Header = _l.L("dictation.settings.dictionary.column.enabled"),
            Binding = new Binding("Enabled") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
            Width = DataGridLength.SizeToHeader,
        });
        // Each of these three events queues a deferred save; repeats cost little because Save
        // returns when the serialized text equals the file.
        _grid.CellEditEnding += (_, _) => SaveSoon();
        _grid.RowEditEnding += (_, _) => SaveSoon();
        _grid.CurrentCellChanged += (_, _) => SaveSoon();
        // Saves at once when the panel unloads, so edits still pending are written before it goes
        // away.
        _grid.Unloaded += (_, _) => Save();

        var add = SettingsUi.Button(_l.L("dictation.settings.dictionary.add"), () =>
        {
            _filter.Text = "";                    // a filter can hide the new row
            var row = new Row();
            _rows.Add(row);
            Count();
            // Deferred to Loaded priority so the grid has built the new row before it is selected,
            // scrolled to and opened for editing in its first column.
            _grid.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                _grid.SelectedItem = row;
                _grid.ScrollIntoView(row);
                _grid.CurrentCell = new DataGridCellInfo(row, _grid.Columns[0]);
                _grid.Focus();
                _grid.BeginEdit();
            });
        });
        var remove = SettingsUi.Button(_l.L("dictation.settings.dictionary.remove"), () =>
        {
            // ToList copies the selection first, because removing rows changes SelectedItems
            // during the loop; the save follows at once because no cell edit ends here.
            foreach (var row in _grid.SelectedItems.OfType<Row>().ToList()) _rows.Remove(row);
            Save();
            Count();
        });
        _count = new TextBlock { Foreground = SettingsUi.Caption, VerticalAlignment = VerticalAlignment.Center };
        _empty = new TextBlock
        {
            Text = _l.L("dictation.settings.dictionary.empty"),
            Foreground = SettingsUi.Caption,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(14, 10, 14, 10),
        };

        var header = new StackPanel();
        var bar = new WrapPanel { Margin = new Thickness(14, 7, 14, 7) };
        bar.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 4, 12, 4),
            Children = {
                new TextBlock { Text = _l.L("dictation.settings.dictionary.target"),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) },
                language,
            },
        });
        bar.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 4, 0, 4),
            Children = {
                new TextBlock { Text = _l.L("dictation.settings.dictionary.filter"),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) },
                _filter,
            },
        });

        var buttons = new WrapPanel { Margin = new Thickness(14, 4, 14, 6) };
        add.Margin = new Thickness(0, 4, 8, 4);
        remove.Margin = new Thickness(0, 4, 12, 4);
        _count.Margin = new Thickness(0, 4, 0, 4);
        buttons.Children.Add(add);
        buttons.Children.Add(remove);
        buttons.Children.Add(_count);

        var body = new StackPanel();
        body.Children.Add(_grid);
        body.Children.Add(_empty);

        var detail = new TextBlock
        {
            Text = _l.L("dictation.settings.dictionary.pane.detail"),
            FontSize = 12, Foreground = SettingsUi.Caption, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 10, 0, 0),
        };

        var content = new StackPanel();
        content.Children.Add(SettingsUi.Card(bar, body, buttons));
        content.Children.Add(detail);
        View = content;

        Load();
    }

    /// The visual editor and the UI's own panel of it.
    public UIElement View { get; }

    private string Path => _file(_language);

    private void Load()
    {
        _loading = true;
        // Cleared on every load, so a failed read of one language's file does not block saving
        // another.
        _unread = false;
        _rows.Clear();
        // A missing file leaves this empty document, giving no rows and no comments.
        var document = DictionaryDocument.Empty;
        try
        {
            if (File.Exists(Path)) document = DictionaryDocument.Parse(File.ReadAllText(Path, System.Text.Encoding.UTF8));
        }
        catch (Exception reason) when (reason is IOException or UnauthorizedAccessException)
        {
            // With _unread set, Save never writes, so the unreadable file is not replaced by the
            // empty row list.
            _unread = true;
            Log.Warn("settings: the dictionary could not be read: " + reason.Message);
        }
        _comments = document.Comments;
        foreach (var entry in document.Entries)
            _rows.Add(new Row { Correct = entry.Correct, Misheard = entry.Misheard, Enabled = entry.Enabled });
        _loading = false;
        Count();
    }

    /// Saved when editing ends. Doing it in the same pass would serialize the old
    /// value of the cell still being typed into.
    private void SaveSoon() =>
        _grid.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, Save);

    private void Save()
    {
        if (_loading || _unread) return;
        // Each field is cleaned, entries reporting IsEmpty are dropped, and the rest keep their
        // grid order.
        var entries = _rows
            .Select(r => new DictionaryEntry(Clean(r.Correct), Clean(r.Misheard), r.Enabled))
            .Where(e => !e.IsEmpty)
            .ToList();
        var text = new DictionaryDocument(_comments, entries).Serialized();
        try
        {
            var current = File.Exists(Path) ? File.ReadAllText(Path, System.Text.Encoding.UTF8) : "";
            // Skips writing when the file already holds this text, or when there is no file or an
            // empty one and nothing to write, so opening an empty dictionary creates no file.
            if (current == text || (current.Length == 0 && entries.Count == 0)) return;
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            // The text goes to a sibling .tmp file, which is then moved over the target with
            // overwrite, so the target is replaced in one step rather than rewritten in place.
            var temporary = Path + ".tmp";
            // UTF8Encoding(false) writes no byte order mark.
            File.WriteAllText(temporary, text, new System.Text.UTF8Encoding(false));
            File.Move(temporary, Path, overwrite: true);
            Log.Info($"settings: dictionary {_language} saved, {entries.Count} rows");
        }
        catch (Exception reason) when (reason is IOException or UnauthorizedAccessException)
        {
            Log.Error("settings: the dictionary could not be saved: " + reason.Message);
        }
    }

    /// A field is one value; a tab or a line break would split the row in the file.
    private static string Clean(string value) =>
        (value ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();

    private void Count()
    {
        // Enumerates the view, so only rows passing the filter are counted.
        var shown = _view.Cast<object>().Count();
        var all = _rows.Count;
        // E.g. 3 of 10 rows shown gives countFiltered with "3" and "10"; with no filter the two
        // counts are equal and count gets the single number.
        _count.Text = shown == all
            ? _l.L("dictation.settings.dictionary.count", all.ToString(CultureInfo.CurrentCulture))
            : _l.L("dictation.settings.dictionary.countFiltered", shown.ToString(CultureInfo.CurrentCulture), all.ToString(CultureInfo.CurrentCulture));
        // The empty message replaces the grid only when there are no rows at all; a filter
        // matching nothing still shows the grid.
        _empty.Visibility = all == 0 ? Visibility.Visible : Visibility.Collapsed;
        _grid.Visibility = all == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// One grid row; a new row starts with empty texts and enabled. Its properties raise no change
    /// notifications.
    /// </summary>
    public sealed class Row
    {
        public string Correct { get; set; } = "";
        public string Misheard { get; set; } = "";
        public bool Enabled { get; set; } = true;
    }
}

/// A hotkey's settings in one table: which key is edited, its default, its
/// title, how a press is read, and whether a single key or none is allowed.
internal sealed record KeySlot(
    string SettingKey,
    string DefaultSpec,
    string TitleKey,
    Func<Ralnovia.Core.Keys.RecordPress?> Press,
    bool AllowsSingle,
    bool AllowsNone);
