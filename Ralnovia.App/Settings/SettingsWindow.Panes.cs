/*
 * Builds the dictation, keys, history, pins, server and about panes of the settings window. Most
 * controls are built with Choice or ToggleRow, which read the setting in a fill action that runs
 * once at build time and again on every Refresh. Writes go to the settings store, usually followed
 * by Refresh, so that dependent text such as the model state catches up. The server pane shares
 * _account, _retrying and _serverProblem with its async handlers; each handler changes them and
 * calls Refresh, and the pane's fill turns them into text and enabled buttons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Ralnovia.Core.Keys;
using Ralnovia.Core.Logging;
using Ralnovia.Core.Recognition;
using Ralnovia.Core.Settings;

namespace Ralnovia.App.Settings;

internal sealed partial class SettingsWindow
{
    /// <summary>The keys of the keys pane, in its order: the history popup, paste last, then the five
    /// recording slots with the defaults and presses the app registers them with.</summary>
    internal static IReadOnlyList<KeySlot> KeySlots(AppSettings settings)
    {
        // Each recording slot takes its setting key and default trigger from AppSettings and reads
        // its press only when asked; unlike the popup and paste-last entries, it passes true for
        // both flags.
        KeySlot Recording(RecordSlot slot, string titleKey) => new(AppSettings.SettingKeyOf(slot),
            AppSettings.DefaultTriggerOf(slot), titleKey, () => settings.PressOf(slot), true, true);
        return
        [
            // The popup always has a key: an unreadable one falls back to its default.
            new("hotKey", AppSettings.DefaultPopup, "status.showHistory", () => null, false, false),
            new("hotkey_paste_last", AppSettings.DefaultPasteLast, "dictation.settings.hotkeys.pasteLast.title",
                () => null, false, true),
            Recording(RecordSlot.VoiceHold, "windows.settings.key.hold"),
            Recording(RecordSlot.VoiceHandsfree, "windows.settings.key.handsfree"),
            Recording(RecordSlot.Translate, "windows.settings.key.translate"),
            Recording(RecordSlot.VoicePlain, "windows.settings.key.plain"),
            Recording(RecordSlot.VoiceFormat, "windows.settings.key.format"),
        ];
    }

    private SettingsStore Store => _settings.Store;

    // ---- dictation -----------------------------------------------------------------------

    private UIElement DictationPage()
    {
        // The empty value, labelled as the system language, comes first. A stored code is folded
        // before it is matched, and an empty or missing setting selects the system entry.
        var language = Choice(
            SpokenLanguages.Select(code => (code, NativeName(code) + " (" + code + ")"))
                .Prepend(("", _l.L("appearance.system"))),
            () => Store.ReadString("spoken_language", "") is { Length: > 0 } code ? AppSettings.FoldedLanguageCode(code) : "",
            value => { Store.Write("spoken_language", value, ""); Refresh(); });
        AutomationProperties.SetName(language, _l.L("windows.settings.language"));

        // Writing the engine calls Refresh, which re-runs the model-state fill and the enabling of
        // the model box.
        var engine = Choice(
            [
                ("local_streaming", _l.L("windows.settings.engine.local")),
                ("whisper", _l.L("windows.settings.engine.whisper")),
                ("windows_online", _l.L("windows.settings.engine.windows")),
                ("ralnovia_server", _l.L("windows.settings.engine.server")),
            ],
            () => _settings.RecognitionEngine,
            value => { Store.Write("recognition_engine", value, ""); Refresh(); });
        AutomationProperties.SetName(engine, _l.L("windows.settings.engine"));

        // Items are tagged with catalog file names. The current setting is resolved through
        // ModelCatalog.Named, so it always maps to one of those tags.
        var model = Choice(ModelCatalog.Choices.Select(m => (m.FileName, _l.L(m.TitleKey))),
            () => ModelCatalog.Named(_settings.WhisperModelSetting).FileName,
            value => { Store.Write("whisper_model", value, ""); Refresh(); });
        AutomationProperties.SetName(model, _l.L("windows.settings.model"));
        var purpose = Caption();
        Fill(() =>
        {
            // Each model says whether it is already in the models folder.
            foreach (var item in model.Items.OfType<ComboBoxItem>())
            {
                // Each Refresh rewrites the item labels, choosing the "downloaded" form when the
                // file in the models directory is complete.
                var choice = ModelCatalog.Named((string)item.Tag);
                item.Content = _l.L(choice.IsCompleteAt(Path.Combine(_host.ModelsDirectory, choice.FileName))
                    ? "windows.settings.model.choice.downloaded" : "windows.settings.model.choice",
                    _l.L(choice.TitleKey), choice.SizeLabel);
            }
            purpose.Text = _l.L(ModelCatalog.Named(_settings.WhisperModelSetting).PurposeKey);
            // The Whisper model choice can be changed only while Whisper is the engine.
            model.IsEnabled = _settings.RecognitionEngine == "whisper";
        });

        var state = Caption();
        // Refresh right after starting a download lets the state line switch to the download
        // percentage.
        var download = SettingsUi.Button(_l.L("windows.menu.downloadModel"), () => { _host.DownloadModel(); Refresh(); });
        Fill(() =>
        {
            // ModelState gives the text, a warning flag that selects the warning colour, and a
            // flag that shows or hides the download button.
            var (text, warning, fetch) = ModelState();
            state.Text = text;
            state.Foreground = warning ? SettingsUi.Warning : SettingsUi.Caption;
            download.Visibility = fetch ? Visibility.Visible : Visibility.Collapsed;
        });

        // Each write passes "realtime_handsfree" as the fallback value for listening_display.
        var display = Choice(
            [
                ("instant", _l.L("dictation.listeningDisplay.instant")),
                ("realtime_handsfree", _l.L("dictation.listeningDisplay.realtimeHandsfree")),
                ("realtime", _l.L("dictation.listeningDisplay.realtime")),
            ],
            () => _settings.ListeningDisplay,
            value => { Store.Write("listening_display", value, "realtime_handsfree"); Refresh(); });
        AutomationProperties.SetName(display, _l.L("dictation.common.livePreview"));

        return SettingsUi.Card(
            SettingsUi.Row(null, _l.L("windows.settings.language"), "", language),
            SettingsUi.Row(null, _l.L("windows.settings.engine"), "", engine),
            Row(_l.L("windows.settings.model"), purpose, model),
            Row(_l.L("windows.settings.model.state"), state, download),
            SettingsUi.Row(null, _l.L("dictation.common.livePreview"), "", display));
    }

    /// <summary>What the chosen recognition has of its model: the text, whether it is a problem, and
    /// whether a download would help.</summary>
    private (string Text, bool Warning, bool Fetch) ModelState()
    {
        // A running download takes priority over every engine-specific message.
        if (_host.DownloadPercent() is { } percent)
            return (_l.L("windows.settings.model.downloading", percent), false, false);
        switch (_settings.RecognitionEngine)
        {
            case "local_streaming":
                // The checks run in order: models missing (warn and offer a download), recognizer
                // failed, spoken language not Japanese, then warm or still preparing. Example:
                // models present, no failure, language "en" gives the Japanese-only warning with
                // no download.
                if (!_host.LocalModelsReady()) return (_l.L("windows.flash.localModelMissing"), true, true);
                if (_host.LocalRecognizerFailed()) return (_l.L("windows.flash.localRecognitionFailed"), true, false);
                if (AppSettings.FoldedLanguageCode(_settings.SpokenLanguage) != "ja")
                    return (_l.L("windows.flash.localJapaneseOnly"), true, false);
                return (_l.L(_host.LocalRecognizerWarm() ? "windows.settings.model.localReady"
                    : "windows.settings.model.localPreparing"), false, false);
            case "whisper":
                if (_host.ModelMissing()) return (_l.L("windows.settings.model.missing"), true, true);
                // A null model path becomes an empty file name in the message.
                var text = _l.L("windows.settings.model.inUse", Path.GetFileName(_host.ModelInUse() ?? ""));
                // The instant display uses no preview model, so no preview line is added.
                if (_settings.ListeningDisplay == "instant") return (text, false, false);
                // With a live display, a missing preview model adds a line and offers the
                // download.
                return _host.PreviewModelInUse() is { } preview
                    ? (text + "\n" + _l.L("windows.settings.model.previewInUse", Path.GetFileName(preview)), false, false)
                    : (text + "\n" + _l.L("windows.settings.model.previewMissing"), false, true);
            // The other engines use no local model file.
            default:
                return (_l.L("windows.settings.model.notNeeded"), false, false);
        }
    }

    // ---- keys ----------------------------------------------------------------------------

    private UIElement KeysPage()
    {
        var slots = KeySlots(_settings);
        var rows = new List<UIElement>();
        foreach (var slot in slots)
        {
            // Only the popup and paste-last keys get a detail line; each menu is also given the
            // full slot list.
            var menu = new KeyMenu(_l, _settings, _host, slot, slots, slot.SettingKey switch
            {
                "hotKey" => _l.L("windows.settings.key.popup.detail"),
                "hotkey_paste_last" => _l.L("windows.settings.key.pasteLast.detail"),
                _ => "",
            });
            // Keeping the menu in _keys lets Refresh update it and Leave cancel a recording that
            // is in progress.
            _keys.Add(menu);
            var caption = Caption();
            menu.Bind(caption);
            rows.Add(Row(menu.Title, caption, menu.View));
        }

        // The three slots whose press is a setting; a new press is registered at once.
        var presses = new List<UIElement>();
        // Each pair ties a slot to its press setting; the row title is the slot's title from the
        // list above, found by matching setting keys.
        foreach (var (slot, key) in new[]
                 {
                     (RecordSlot.Translate, "record_press_translate"), (RecordSlot.VoicePlain, "voice_plain_press"),
                     (RecordSlot.VoiceFormat, "voice_format_press"),
                 })
        {
            var title = _l.L(slots.First(s => s.SettingKey == AppSettings.SettingKeyOf(slot)).TitleKey);
            var press = Choice(
                [("toggle", _l.L("windows.settings.key.press.toggle")), ("hold", _l.L("windows.settings.key.press.hold"))],
                () => _settings.PressOf(slot) == RecordPress.Hold ? "hold" : "toggle",
                value => { Store.Write(key, value, "toggle"); _host.ResumeKeys(); Refresh(); });
            AutomationProperties.SetName(press, title);
            presses.Add(SettingsUi.Row(null, title, "", press));
        }

        return Stack(
            SettingsUi.Card(rows),
            SettingsUi.Card(
                ToggleRow(_l.L("windows.settings.key.enter"), "enter_commit", true),
                ToggleRow(_l.L("windows.settings.key.esc"), "esc_cancel", true)),
            Advanced(Stack(SettingsUi.Heading(_l.L("windows.settings.key.press"), null), SettingsUi.Card(presses))));
    }

    // ---- history -------------------------------------------------------------------------

    private UIElement HistoryPage()
    {
        // The invariant culture keeps the tag strings and parsed numbers the same in every locale.
        static string Text(int number) => number.ToString(CultureInfo.InvariantCulture);
        static int Number(string text) => int.Parse(text, CultureInfo.InvariantCulture);

        // The stored limit is added, duplicates are removed and the list is sorted, so a value
        // outside the presets still appears. For example, 2000 gives 100, 500, 1000, 2000, 5000,
        // 10000.
        var limit = Choice(
            new[] { 100, 500, 1000, 5000, 10000 }.Append(_settings.HistoryMaxCount).Distinct().Order()
                .Select(n => (Text(n), _l.L("windows.settings.history.items", n))),
            () => Text(_settings.HistoryMaxCount),
            value => Store.Write("historyMaxCount", Number(value), 1000));
        AutomationProperties.SetName(limit, _l.L("windows.settings.history.limit"));

        // A value of 0 days is shown as "forever".
        var days = Choice(
            new[] { 0, 1, 7, 30, 90, 365 }.Select(d => (Text(d),
                d == 0 ? _l.L("windows.settings.history.forever") : _l.L("windows.settings.history.days", d))),
            () => Text(_settings.HistoryTtlDays),
            value =>
            {
                // A shorter time deletes the older items at once, so that is asked first.
                var expiring = _host.CountExpiring(Number(value));
                // Ask returns the index of the pressed button, and only 0 (delete) goes ahead.
                // Otherwise Refresh puts the previous selection back and nothing is written.
                if (expiring > 0 && SettingsUi.Ask(_window, _l.L("windows.settings.history.expire.title", expiring),
                        _l.L("windows.settings.history.expire.body"), _l.L("popup.contextMenu.delete"),
                        _l.L("common.cancel")) != 0)
                {
                    Refresh();
                    return;
                }
                Store.Write("historyTTLDays", Number(value), 0);
            });
        AutomationProperties.SetName(days, _l.L("windows.settings.history.ttl"));

        var deleted = Caption();
        var delete = SettingsUi.Button(_l.L("windows.settings.history.delete"), () =>
        {
            var choice = SettingsUi.Ask(_window, _l.L("windows.settings.history.delete.title"),
                _l.L("windows.settings.history.delete.body"), _l.L("windows.settings.history.delete.keepPins"),
                _l.L("windows.settings.history.delete.all"), _l.L("common.cancel"));
            // 0 keeps pinned items and 1 deletes everything; cancel or closing the dialog changes
            // nothing.
            if (choice is not (0 or 1)) return;
            deleted.Text = _l.L("windows.settings.history.deleted", _host.DeleteHistory(choice == 1));
            // The pins pane exists only if it was built with a history store, so it is refilled
            // only then.
            _pins?.Fill();
        });

        // Ignored apps: typed, or picked from the apps running now.
        var list = new ListBox { MinHeight = 72, MaxHeight = 180, Margin = new Thickness(0, 4, 0, 4) };
        AutomationProperties.SetName(list, _l.L("windows.settings.ignored"));
        Fill(() =>
        {
            // The list is rebuilt from the settings on every Refresh, including the one after
            // Ignore writes.
            list.Items.Clear();
            foreach (var ignored in _settings.IgnoredApps) list.Items.Add(ignored);
        });
        var app = new ComboBox { IsEditable = true, MinWidth = 220, ToolTip = _l.L("windows.settings.ignored.app") };
        AutomationProperties.SetName(app, _l.L("windows.settings.ignored.app"));
        // Opening the drop-down offers the running apps that are not yet ignored, compared without
        // case. The typed text is saved and put back around the change of items.
        app.DropDownOpened += (_, _) =>
        {
            var typed = app.Text;
            app.ItemsSource = _host.RunningApps().Except(_settings.IgnoredApps, StringComparer.OrdinalIgnoreCase).ToList();
            app.Text = typed;
        };
        // The whole list is written at once, and Refresh then re-runs the list's fill.
        void Ignore(IReadOnlyList<string> apps)
        {
            Store.WriteStringList("ignoredApps", apps);
            Refresh();
        }
        var add = SettingsUi.Button(_l.L("dictation.settings.dictionary.add"), () =>
        {
            // Blank names and names already present (ignoring case) are skipped, and the box is
            // cleared only when a name is added.
            var name = app.Text.Trim();
            if (name.Length == 0 || _settings.IgnoredApps.Contains(name, StringComparer.OrdinalIgnoreCase)) return;
            app.Text = "";
            Ignore(_settings.IgnoredApps.Append(name).ToList());
        });
        var remove = SettingsUi.Button(_l.L("dictation.settings.dictionary.remove"), () =>
        {
            // Removal matches the selected name exactly, with case.
            if (list.SelectedItem is string name) Ignore(_settings.IgnoredApps.Where(a => a != name).ToList());
        });

        return Stack(
            SettingsUi.Card(
                SettingsUi.Row(null, _l.L("windows.settings.history.limit"), "", limit),
                SettingsUi.Row(null, _l.L("windows.settings.history.ttl"), _l.L("windows.settings.history.expire.body"), days),
                Row(_l.L("windows.settings.history.clear"), deleted, delete)),
            SettingsUi.Heading(_l.L("windows.settings.ignored"), _l.L("windows.settings.ignored.detail")),
            SettingsUi.Card(
                Stack(list, SettingsUi.Inline(app, add, remove)),
                ToggleRow(_l.L("windows.settings.ignored.onlyListed"), "ignoreAllAppsExceptListed", false)));
    }

    private UIElement PinsPage()
    {
        // With no history store the pane is only a caption, and _pins stays null, so Refresh skips
        // it.
        if (_host.History() is not { } history)
        {
            var off = Caption();
            off.Text = _l.L("windows.settings.pins.off");
            return off;
        }
        // The key shown in the pins pane falls back to the default popup key's display, then to
        // the raw default string.
        _pins = new PinsPane(_l, history, () => _window,
            KeySpec.Display(_settings.PopupKey) ?? KeySpec.Display(AppSettings.DefaultPopup) ?? AppSettings.DefaultPopup);
        return _pins.View;
    }

    // ---- Ralnovia Server -----------------------------------------------------------------

    private CancellationTokenSource? _account;
    private bool _retrying;
    /// <summary>
    /// Set when an account action or a retry fails; cleared at the start of the next one. While
    /// set, it replaces the account status text.
    /// </summary>
    private string? _serverProblem;

    private UIElement ServerPage()
    {
        var state = Caption();
        // The task is discarded: AccountAsync catches its own failures and reports them through
        // _serverProblem.
        var account = SettingsUi.Button("", () => _ = AccountAsync());
        Fill(() =>
        {
            var signedIn = _host.ServerSignedIn();
            // Priority: a problem message first, then "working", then signed in with the server
            // origin, else signed out.
            state.Text = _serverProblem ?? (_account != null ? _l.L("windows.settings.server.working")
                : signedIn ? _l.L("windows.settings.server.signedIn", _host.ServerOrigin())
                : _l.L("windows.settings.server.signedOut"));
            state.Foreground = _serverProblem != null ? SettingsUi.Warning : SettingsUi.Caption;
            account.Content = _l.L(_account != null ? "common.cancel"
                : signedIn ? "windows.settings.server.signOut" : "windows.settings.server.signIn");
        });

        var pending = Caption();
        var retry = SettingsUi.Button(_l.L("windows.settings.server.retry"), () => _ = RetryAsync());
        var discard = SettingsUi.Button(_l.L("windows.settings.server.discard"), () =>
        {
            if (SettingsUi.Ask(_window, _l.L("windows.settings.server.discard.title", _host.ServerPendingCount()),
                    _l.L("windows.settings.server.discard.body"), _l.L("windows.settings.server.discard.confirm"),
                    _l.L("common.cancel")) != 0)
                return;
            _host.ServerDiscard();
            Refresh();
        });
        Fill(() =>
        {
            var count = _host.ServerPendingCount();
            pending.Text = count == 0 ? _l.L("windows.settings.server.pending.none")
                : _l.L("windows.settings.server.pending.count", count);
            // Retry needs pending items, no retry already running, and a signed-in account;
            // discard needs only pending items and no retry running.
            retry.IsEnabled = count > 0 && !_retrying && _host.ServerSignedIn();
            discard.IsEnabled = count > 0 && !_retrying;
        });

        return SettingsUi.Card(
            Row(_l.L("windows.settings.server.account"), state, account),
            Row(_l.L("windows.settings.server.pending"), pending, SettingsUi.Inline(retry, discard)));
    }

    /// <summary>Signs in or out; pressed again while it waits (for the browser), it gives up.</summary>
    private async Task AccountAsync()
    {
        // A press while a sign-in or sign-out is waiting cancels it instead of starting another.
        if (_account != null)
        {
            _account.Cancel();
            return;
        }
        // The field and the local variable hold the same source; using disposes it after the
        // finally block has cleared the field.
        using var account = _account = new CancellationTokenSource();
        _serverProblem = null;
        Refresh();
        try
        {
            // Signed in leads to sign-out, otherwise sign-in, both with the cancellable token.
            if (_host.ServerSignedIn()) await _host.ServerSignOut(account.Token);
            else await _host.ServerSignIn(account.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            // Only the exception type and message are logged; the pane shows a general failure
            // text.
            Log.Warn("settings: the Ralnovia Server account: " + e.GetType().Name + ": " + e.Message);
            _serverProblem = _l.L("windows.settings.server.failed");
        }
        finally
        {
            // Clearing _account and refreshing returns the button to Sign in or Sign out and the
            // text to the new account state.
            _account = null;
            Refresh();
        }
    }

    private async Task RetryAsync()
    {
        // While _retrying is set, the pane's fill disables both retry and discard.
        _retrying = true;
        _serverProblem = null;
        Refresh();
        try { await _host.ServerRetry(CancellationToken.None); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Log.Warn("settings: sending the waiting recordings again failed: " + e.GetType().Name + ": " + e.Message);
            // Cancellation is left out by the filter, so only real failures set the problem text.
            _serverProblem = _l.L("windows.flash.serverFailed");
        }
        finally
        {
            // Cleared in finally, so the buttons come back whether the retry succeeded or failed.
            _retrying = false;
            Refresh();
        }
    }

    // ---- about ---------------------------------------------------------------------------

    private UIElement AboutPage() => Stack(
        SettingsUi.Card(
            SettingsUi.Row(null, "Ralnovia", _l.L("windows.settings.about.version", _host.Version),
                SettingsUi.Button(_l.L("dictation.update.checkNow"), _host.CheckForUpdates)),
            ToggleRow(_l.L("windows.settings.update.check"), "updateCheckEnabled", true),
            ToggleRow(_l.L("windows.settings.update.auto"), "autoUpdateEnabled", true)),
        Advanced(SettingsUi.Card(
            SettingsUi.Row(null, _l.L("windows.settings.file"), _l.L("windows.settings.file.detail"),
                SettingsUi.Button(_l.L("windows.settings.file.open"), _host.OpenSettingsFile)))));
}
