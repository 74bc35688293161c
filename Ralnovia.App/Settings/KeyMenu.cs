using System;
using System.Collections.Generic;
using System.Linq;
using Ralnovia.Core.Keys;
using Ralnovia.Core.Localization;
using Ralnovia.Core.Logging;
using Ralnovia.Core.Settings;
using WinKey = System.Windows.Input.Key;
using WinModifiers = System.Windows.Input.ModifierKeys;

namespace Ralnovia.App.Settings;

/// <summary>
/// One key row: a menu button in place of a shortcut recorder. Clicking it
/// opens a menu with the current (or default) combination, the single keys
/// the row allows, <c>none</c> where allowed, and a way to record your own.
/// Choosing one saves at once.
///
/// Keys that other rows already use are moved onto <c>none</c> after asking;
/// if one of those rows cannot be left without a key, the choice is refused.
/// </summary>
internal sealed class KeyMenu
{
    private readonly Localizer _l;
    private readonly AppSettings _settings;
    private readonly SettingsHost _host;
    private readonly KeySlot _slot;
    private readonly IReadOnlyList<KeySlot> _all;
    private readonly string _fallbackCaption;

    private readonly System.Windows.Controls.Button _button;
    private readonly System.Windows.Controls.TextBlock _problem;
    private System.Windows.Controls.TextBlock? _caption;

    public KeyMenu(Localizer localizer, AppSettings settings, SettingsHost host,
        KeySlot slot, IReadOnlyList<KeySlot> all, string fallbackCaption)
    {
        _l = localizer;
        _settings = settings;
        _host = host;
        _slot = slot;
        _all = all;
        _fallbackCaption = fallbackCaption;

        _button = new System.Windows.Controls.Button
        {
            MinWidth = 160,
            Padding = new System.Windows.Thickness(10, 4, 10, 4),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
        };
        _button.Click += (_, _) =>
        {
            // Clicking while recording is Cancel: leave the keys alone.
            if (IsRecording)
            {
                Stop(save: null);
                return;
            }

            var menu = BuildMenu();
            menu.PlacementTarget = _button;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        };

        // Recording is for one row only, so the key events are taken only
        // while that row has keyboard focus — and a click anywhere else
        // gives it up. That is what lets every row record: whichever one is
        // currently recording is the one getting the keys.
        _button.PreviewKeyDown += OnKeyDown;
        _button.LostKeyboardFocus += (_, _) => { if (IsRecording) Stop(save: null); };

        _problem = new System.Windows.Controls.TextBlock
        {
            FontSize = 12,
            Foreground = SettingsUi.Warning,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            MaxWidth = 260,
            Margin = new System.Windows.Thickness(0, 4, 0, 0),
            Visibility = System.Windows.Visibility.Collapsed,
        };

        var panel = new System.Windows.Controls.StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };
        panel.Children.Add(_button);
        panel.Children.Add(_problem);
        View = panel;
    }

    public System.Windows.FrameworkElement View { get; }

    /// True between choosing "Record a key…" and completing the recording.
    public bool IsRecording { get; private set; }

    public string Title => _l.L(_slot.TitleKey);

    /// The row's caption, which describes the chosen key.
    public void Bind(System.Windows.Controls.TextBlock caption)
    {
        _caption = caption;
        Refresh();
    }

    /// <summary>
    /// An unset setting reads as the slot's default spec.
    /// </summary>
    private string Current => _settings.Store.ReadString(_slot.SettingKey, _slot.DefaultSpec);

    public void Refresh()
    {
        // While recording the button shows the prompt.
        if (IsRecording) return;

        var current = Current;
        var label = ItemLabel(current);
        _button.Content = label + "  ▾";
        System.Windows.Automation.AutomationProperties.SetName(
            _button, Title + ", " + label);

        // A null problem hides the line. The host decides what counts as a problem.
        var problem = _host.KeyProblem(_slot.SettingKey);
        _problem.Text = problem ?? "";
        // The colour is reset because recording reuses this line for its hint in caption colour.
        _problem.Foreground = SettingsUi.Warning;
        _problem.Visibility = problem == null ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;

        if (_caption is not null)
        {
            var behavior = Behavior(current);
            // When the key has no behaviour text, the fallback is used. If both are empty, the
            // caption is hidden.
            _caption.Text = behavior.Length > 0 ? behavior : _fallbackCaption;
            _caption.Visibility = _caption.Text.Length > 0
                ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
    }

    /// <summary>Stops a recording in progress without saving.</summary>
    public void Cancel()
    {
        if (IsRecording) Stop(save: null);
    }

    private string ItemLabel(string spec)
    {
        // Checked in this order: none, then single key, then combination. A spec none of them
        // recognise is shown as it is stored.
        if (KeySpec.IsNone(spec)) return _l.L("dictation.settings.hotkeys.trigger.none");
        if (SingleKeys.Parse(spec) is { } single) return MenuName(single);
        var display = KeySpec.Display(spec);
        return display == null
            ? spec
            : _l.L("dictation.settings.hotkeys.trigger.current", display);
    }

    private string MenuName(SingleKey key) => key switch
    {
        SingleKey.Control => _l.L("dictation.settings.hotkeys.key.control"),
        SingleKey.Alt => _l.L("dictation.settings.hotkeys.key.option"),
        SingleKey.Shift => _l.L("dictation.settings.hotkeys.key.shift"),
        SingleKey.RightCtrl => _l.L("windows.settings.key.menu.right_ctrl"),
        SingleKey.LeftCtrl => _l.L("windows.settings.key.menu.left_ctrl"),
        SingleKey.RightShift => _l.L("windows.settings.key.menu.right_shift"),
        SingleKey.LeftShift => _l.L("windows.settings.key.menu.left_shift"),
        _ => _l.L("windows.settings.key.menu.right_alt"),
    };

    private string ShortName(string spec)
    {
        if (SingleKeys.Parse(spec) is { } key)
        {
            switch (key)
            {
                case SingleKey.Control: return _l.L("windows.key.control");
                case SingleKey.Alt: return _l.L("windows.key.option");
                case SingleKey.Shift: return _l.L("windows.key.shift");
                case SingleKey.RightCtrl: return _l.L("windows.key.right_ctrl");
                case SingleKey.LeftCtrl: return _l.L("windows.key.left_ctrl");
                case SingleKey.RightShift: return _l.L("windows.key.right_shift");
                case SingleKey.LeftShift: return _l.L("windows.key.left_shift");
                case SingleKey.RightAlt: return _l.L("windows.key.right_alt");
            }
        }
        return KeySpec.Display(spec) ?? spec;
    }

    /// What the key does once set, or empty when the row has no pressing
    /// or the key is not recognised.
    private string Behavior(string spec)
    {
        var press = _slot.Press();
        if (press is null || KeySpec.IsNone(spec)) return "";
        var name = ShortName(spec);
        // Any press other than Toggle is described as a hold.
        if (SingleKeys.Parse(spec) != null)
            return press.Value != RecordPress.Toggle
                ? _l.L("dictation.settings.hotkeys.behavior.modifierHold", name)
                : _l.L("dictation.settings.hotkeys.behavior.singleToggle", name);
        // A spec that is neither a single key nor a combination gets no caption.
        if (KeySpec.Parse(spec) is null) return "";
        return press.Value != RecordPress.Toggle
            ? _l.L("dictation.settings.hotkeys.behavior.comboHold", name)
            : _l.L("dictation.settings.hotkeys.behavior.comboToggle", name);
    }

    private System.Windows.Controls.ContextMenu BuildMenu()
    {
        var menu = new System.Windows.Controls.ContextMenu();
        // Normalised so that equal specs written differently still mark the right entry as
        // checked.
        var current = KeySpec.Normalize(Current);

        // The first entry is the current combination, or the default one
        // when the current key is not a combination.
        var combination = current;
        // None, a single key or an unparseable current value falls back to the default. If the
        // default is not a combination either, ctrl+alt+z is offered.
        if (KeySpec.Parse(combination) is null || SingleKeys.Parse(combination) is not null)
            combination = KeySpec.Parse(_slot.DefaultSpec) is null ? "ctrl+alt+z" : _slot.DefaultSpec;

        menu.Items.Add(Item(_l.L("dictation.settings.hotkeys.trigger.current",
            KeySpec.Display(combination)), combination, current == combination));

        if (_slot.AllowsSingle)
        {
            menu.Items.Add(new System.Windows.Controls.Separator());
            foreach (var key in SingleKeys.RecommendedOrder)
                menu.Items.Add(Item(MenuName(SingleKeys.Parse(key)!.Value), key,
                    SingleKeys.Parse(current) == SingleKeys.Parse(key)));
        }

        if (_slot.AllowsNone)
        {
            menu.Items.Add(new System.Windows.Controls.Separator());
            menu.Items.Add(Item(_l.L("dictation.settings.hotkeys.trigger.none"), "none",
                KeySpec.IsNone(current)));
        }

        menu.Items.Add(new System.Windows.Controls.Separator());
        System.Windows.Controls.MenuItem record;
        menu.Items.Add(record = new System.Windows.Controls.MenuItem
        {
            Header = _l.L("dictation.settings.hotkeys.trigger.record"),
        });
        record.Click += (_, _) => StartRecording();

        return menu;
    }

    private System.Windows.Controls.MenuItem Item(string header, string spec, bool isChecked)
    {
        var item = new System.Windows.Controls.MenuItem
        {
            Header = header,
            IsCheckable = false,
            IsChecked = isChecked,
        };
        item.Click += (_, _) => Choose(spec);
        return item;
    }

    /// The other keys the chosen <paramref name="spec"/> would take from.
    private List<KeySlot> Holders(string spec)
    {
        var held = new List<KeySlot>();
        // None never clashes with anything.
        if (KeySpec.IsNone(spec)) return held;
        var single = SingleKeys.Parse(spec);
        // A spec that parses as a single key is never also compared as a combination.
        var combo = single is null ? KeySpec.Parse(spec) : null;
        foreach (var other in _all)
        {
            if (other.SettingKey == _slot.SettingKey) continue;
            var otherSpec = _settings.Store.ReadString(other.SettingKey, other.DefaultSpec);
            var otherSingle = SingleKeys.Parse(otherSpec);
            var otherCombo = otherSingle is null ? KeySpec.Parse(otherSpec) : null;
            bool overlaps;
            // A combination clashes only with an equal combination. A combination and a single key
            // never clash.
            if (combo is not null) overlaps = otherCombo == combo;
            else if (single is not null && otherSingle is not null)
                // Single keys only clash when they overlap and are pressed
                // the same way.
                overlaps = SingleKeys.Overlap(single.Value, otherSingle.Value)
                    && other.Press() == _slot.Press();
            else overlaps = false;

            if (overlaps) held.Add(other);
        }
        return held;
    }

    private void Choose(string spec)
    {
        var held = Holders(spec);
        Log.Info("settings: " + _slot.SettingKey + " -> " + spec
            + (held.Count > 0 ? " (held by " + string.Join(", ", held.Select(h => h.SettingKey)) + ")" : ""));
        if (held.Count > 0)
        {
            var owner = System.Windows.Window.GetWindow(View);
            var names = string.Join(_l.L("dictation.settings.hotkeys.clash.separator"),
                held.Select(h => _l.L(h.TitleKey)));
            var title = _l.L("dictation.settings.hotkeys.clash.title", ShortName(spec), names);
            // One holder that must keep a key is enough to refuse the whole choice. No other row
            // is changed.
            var fixedBy = held.FirstOrDefault(h => !h.AllowsNone);
            if (fixedBy is not null)
            {
                // Say so, and keep whatever was there before.
                SettingsUi.Ask(owner, title,
                    _l.L("dictation.settings.hotkeys.clash.fixed", _l.L(fixedBy.TitleKey)),
                    _l.L("dictation.settings.hotkeys.clash.ok"));
                // Keys are resumed on every exit, since Choose is also reached from a recording
                // that suspended them.
                _host.ResumeKeys();
                return;
            }
            var choice = SettingsUi.Ask(owner, title,
                _l.L("dictation.settings.hotkeys.clash.detail", names, Title),
                _l.L("dictation.settings.hotkeys.clash.move"),
                _l.L("dictation.settings.hotkeys.clash.cancel"));
            // Only the first button, move, goes ahead. Cancelling or dismissing keeps the previous
            // key.
            if (choice != 0)
            {
                _host.ResumeKeys();      // the current choice is back in force
                return;
            }
            // Holders are cleared before this row takes the key, so no two rows end up holding it.
            foreach (var h in held)
                _settings.Store.Write(h.SettingKey, "none", h.DefaultSpec);
        }
        _settings.Store.Write(_slot.SettingKey, spec, _slot.DefaultSpec);
        _host.ResumeKeys();              // saved — the new key applies now
    }

    private void StartRecording()
    {
        IsRecording = true;
        // The host's keys stay suspended until Stop or Choose resumes them, so pressing a bound
        // key here only records it.
        _host.SuspendKeys();
        _button.Content = _l.L("dictation.settings.hotkeys.pressAKey");
        System.Windows.Automation.AutomationProperties.SetName(
            _button, Title + ", " + _button.Content);
        // The hint borrows the problem line. Refresh restores the warning colour and text.
        _problem.Text = _l.L("dictation.settings.hotkeys.recordingHint");
        _problem.Foreground = SettingsUi.Caption;
        _problem.Visibility = System.Windows.Visibility.Visible;

        // Take the keyboard here so the recording sees the keys and nothing
        // else. Every other row stops when this one takes over.
        _button.Focus();
        System.Windows.Input.Keyboard.Focus(_button);
    }

    private void Stop(string? save)
    {
        // Cleared before Choose and Refresh, because Refresh does nothing while recording.
        IsRecording = false;
        if (save != null) Choose(save);
        else _host.ResumeKeys();
        Refresh();
    }

    private void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (!IsRecording) return;
        // Every key is swallowed while recording, including repeats and lone modifiers, so none of
        // them reaches the button or the window.
        e.Handled = true;
        // A held key's auto-repeat would record the same key again.
        if (e.IsRepeat) return;

        // With Alt held the key arrives as System; the real one is SystemKey.
        var physical = e.Key == WinKey.System ? e.SystemKey : e.Key;
        Log.Debug("settings: recorder saw " + physical + " with " + System.Windows.Input.Keyboard.Modifiers.ToString());

        // A modifier alone waits for the key it goes with.
        if (physical is WinKey.LeftCtrl or WinKey.RightCtrl or WinKey.LeftAlt
            or WinKey.RightAlt or WinKey.LeftShift or WinKey.RightShift
            or WinKey.LWin or WinKey.RWin)
            return;
        // Escape alone cancels the recording.
        if (System.Windows.Input.Keyboard.Modifiers == WinModifiers.None && physical == WinKey.Escape)
        {
            Stop(save: null);
            return;
        }

        // The modifiers are read at the moment the non-modifier key goes down. For example,
        // Ctrl+Shift held then K gives Control|Shift with K.
        KeyModifiers mask = 0;
        if ((System.Windows.Input.Keyboard.Modifiers & WinModifiers.Control) != 0)
            mask |= KeyModifiers.Control;
        if ((System.Windows.Input.Keyboard.Modifiers & WinModifiers.Alt) != 0)
            mask |= KeyModifiers.Alt;
        if ((System.Windows.Input.Keyboard.Modifiers & WinModifiers.Shift) != 0)
            mask |= KeyModifiers.Shift;
        if ((System.Windows.Input.Keyboard.Modifiers & WinModifiers.Windows) != 0)
            mask |= KeyModifiers.Win;

        var saved = KeySpec.Format(new KeyCombo(System.Windows.Input.KeyInterop.VirtualKeyFromKey(physical), mask));
        // Format rejects the combination. Recording stays on, so another key can be tried.
        if (saved == null)
        {
            System.Media.SystemSounds.Beep.Play();     // a lone key needs a modifier
            _problem.Text = _l.L("windows.settings.key.needsModifier");
            return;
        }
        Stop(saved);
    }
}
