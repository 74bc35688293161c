using System.Windows;
using System.Windows.Controls;
using Ralnovia.Core.Clipboard;
using Ralnovia.Core.Localization;

namespace Ralnovia.App.Settings;

/// <summary>The modal dialog that edits a pin's name and, for a text pin, its body. A pin that is an
/// image or files shows its summary read-only.</summary>
internal sealed class PinEditor : Window
{
    private readonly TextBox _name;
    private readonly TextBox _body;
    private readonly bool _bodyEditable;

    public PinEditor(Localizer l, Window? owner, bool adding, string name, string? body, bool bodyEditable)
    {
        _bodyEditable = bodyEditable;
        Title = l.L(adding ? "settings.pins.editor.addTitle" : "settings.pins.editor.editTitle");
        // An owner that is not loaded yet cannot own the dialog, so the editor then stands alone
        // with its own taskbar button and opens centred on screen.
        Owner = owner is { IsLoaded: true } ? owner : null;
        WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        ShowInTaskbar = Owner == null;
        Width = 480;
        Height = 400;
        MinWidth = 320;
        MinHeight = 260;

        _name = new TextBox { Text = name, Margin = new Thickness(0, 4, 0, 12) };
        _body = new TextBox
        {
            Text = body ?? "",
            IsReadOnly = !bodyEditable,
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 4, 0, 0),
        };
        // The caption colour marks a read-only body as a summary that Save will not write back.
        if (!bodyEditable) _body.Foreground = SettingsUi.Caption;

        // Save is refused while an editable body is empty, so the dialog stays open. A read-only
        // body never blocks Save.
        var save = SettingsUi.Button(l.L("settings.pins.editor.save"), () =>
        {
            if (_bodyEditable && _body.Text.Length == 0) return;   // a text pin needs its text
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            DialogResult = true;
        });
        save.IsDefault = true;
        var cancel = SettingsUi.Button(l.L("common.cancel"), () => DialogResult = false);
        cancel.IsCancel = true;
        cancel.Margin = new Thickness(8, 0, 0, 0);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        buttons.Children.Add(save);
        buttons.Children.Add(cancel);

        var layout = new DockPanel { Margin = new Thickness(20) };
        var top = new StackPanel();
        top.Children.Add(new TextBlock { Text = l.L("settings.pins.column.title") });
        top.Children.Add(_name);
        top.Children.Add(new TextBlock { Text = l.L("settings.pins.column.content") });
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        layout.Children.Add(top);
        layout.Children.Add(buttons);
        // The body must be added last: a DockPanel gives its last child the space the docked top
        // and bottom parts leave.
        layout.Children.Add(_body);
        Content = layout;
        // A new pin needs its text, so adding puts the caret in the body. Editing puts it in the
        // name.
        Loaded += (_, _) => (adding ? _body : _name).Focus();
    }

    /// <summary>The pin's text as edited, with the store's line endings; null for a pin whose body is not text.</summary>
    public string? Body => _bodyEditable ? LineEndings.ToStore(_body.Text) : null;

    /// <summary>The name as typed, trimmed; empty for no name.</summary>
    public string NameText => _name.Text.Trim();
}
