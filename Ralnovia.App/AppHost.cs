using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Ralnovia.App.Hud;
using Ralnovia.App.Popup;
using Ralnovia.App.Settings;
using Ralnovia.App.Tray;
using Ralnovia.App.Update;
using Ralnovia.Core;
using Ralnovia.Core.Clipboard;
using Ralnovia.Core.Dictation;
using Ralnovia.Core.Hud;
using Ralnovia.Core.Keys;
using Ralnovia.Core.Localization;
using Ralnovia.Core.Logging;
using Ralnovia.Core.Recognition;
using Ralnovia.Core.Seams;
using Ralnovia.Core.Settings;
using Ralnovia.Core.Text;
using Ralnovia.Platform;
using Ralnovia.Platform.Audio;
using Ralnovia.Platform.Clipboard;
using Ralnovia.Platform.Input;
using Ralnovia.Platform.Recognition;

namespace Ralnovia.App;

public sealed class AppHost : IDisposable, ITranscriptHistory
{
    /// <summary>
    /// Hotkey ids share one space: the popup and paste-last keys take fixed ids, and each record
    /// slot takes HotkeySlotBase plus its slot value. A slot with value 3 gets id 103. Subtracting
    /// HotkeySlotBase turns the id back into the slot.
    /// </summary>
    private const int HotkeyPopup = 1;
    private const int HotkeyPasteLast = 2;
    private const int HotkeySlotBase = 100;

    private readonly AppPaths _paths = AppPaths.Resolve();
    private readonly string _appDirectory = AppContext.BaseDirectory;
    private readonly Application _application;
    private readonly RecordingKeyInterceptor _interceptor = new();
    private readonly GestureRecognizer _recognizer = new();
    private readonly CancellationTokenSource _closing = new();

    private AppSettings _settings = null!;
    private Localizer _localizer = null!;
    private InputThread _input = null!;
    private KeyEventPump _pump = null!;
    private WindowsClipboard _clipboard = null!;
    private WindowsPasteSink _paste = null!;
    private HistoryStore? _history;
    private ClipboardWatcher _watcher = null!;
    private DictationCoordinator _coordinator = null!;
    private VoiceKeyController _keys = null!;
    private HudWindow _hud = null!;
    private TrayIcon _tray = null!;
    private PopupWindow? _popup;
    private UpdatePanel _updatePanel = null!;
    private AppUpdater _updater = null!;
    private bool _downloadingModel;
    private int _downloadPercentValue = -1;
    private WindowsOutputMute _outputMute = null!;
    private int _modelRetries;
    private bool _modelRetryWaiting;
    private bool _popupVisible;
    private SettingsWindow? _settingsWindow;
    private bool _settingsVisible;
    private bool _settingsActive;
    private readonly Dictionary<string, string?> _keyProblems =
        new(StringComparer.Ordinal);
    private readonly object _keyProblemsGate = new();

    /// <summary>
    /// Read with Interlocked so the updater's idle-time callback sees a whole 64-bit value.
    /// MarkUsed is the only writer after construction.
    /// </summary>
    private long _lastUsedTicks = DateTime.UtcNow.Ticks;
    private string _owner = "";

    /// <summary>
    /// -1 means no download is running. Any value from 0 to 100 is the current percent.
    /// </summary>
    private int? CurrentDownloadPercent =>
        System.Threading.Volatile.Read(ref _downloadPercentValue) is var v and >= 0 ? v : null;

    private readonly ForegroundProbe _foreground = new();

    private IAudioCapture _capture = null!;
    private LorraliaSession _serverSession = null!;
    private ServerRecognitionEngine _serverRecognition = null!;
    private ResidentWhisperEngine _residentWhisper = null!;
    private WorkerJob _whisperJob = null!;
    private LocalSpeechEngine _localSpeech = null!;
    private string? _resourceSelection;
    private int _resourceGeneration;
    private bool _localPreparationFailed;
    private bool _unavailableKeys;
    private RecognitionRouter _router = null!;

    public AppHost(Application application) => _application = application;

    /// <summary>
    /// The order matters here. The root is protected before settings are read. Logging is
    /// configured after settings, because the debug flag comes from them. The clipboard needs the
    /// input thread's window handle, so the input thread has to start first.
    /// </summary>
    public void Start()
    {
        PrivateFiles.ProtectRoot(_paths.Root);
        var store = new SettingsStore(_paths.Settings, PrivateFiles.Reassert);
        store.Load();
        _settings = new AppSettings(store);

        // Debug logging is on if the setting says so, if the marker file exists, or if the
        // environment variable is exactly "1".
        Log.Configure(_paths.LogFile, _settings.DebugLog
            || File.Exists(_paths.DebugMarker)
            || Environment.GetEnvironmentVariable("IXSARIO_DEBUG") == "1",
            PrivateFiles.Reassert);
        Log.Info("ralnovia starting; data directory " + _paths.Root);
        Log.Info("platform=windows version=" + Program.Version
            + " os=" + Environment.OSVersion.Version + " arch=" + RuntimeInformation.ProcessArchitecture);
        if (store.LoadProblem != null) Log.Warn(store.LoadProblem);

        var catalogs = Path.Combine(_appDirectory, "Resources");
        var culture = Localizer.Resolve(_settings.Language, CultureInfo.CurrentUICulture.Name);
        _localizer = new Localizer(catalogs, culture);
        if (!_localizer.HasCatalogs)
            Log.Error("no catalogs beside the executable; every label will show its raw key");

        _tray = new TrayIcon(Path.Combine(catalogs, "icon.png"), _localizer);
        _tray.OpenHome += () => OnUi(ShowPopup);
        _tray.ShowHistory += () => OnUi(ShowPopup);
        _tray.PasteLast += PasteLastDictation;
        _tray.TogglePause += () => _settings.HistoryPaused = !_settings.HistoryPaused;
        _tray.SkipNext += () => _settings.HistorySkipNext = true;
        _tray.CancelDictation += () => _coordinator.Cancel();
        _tray.OpenSettings += () => OnUi(ShowSettings);
        _tray.DownloadModel += () => _ = DownloadModelAsync();
        _tray.CheckForUpdates += () => _ = _updater.CheckNowAsync();
        _tray.Quit += QuitFromMenu;
        _tray.BeforeOpening += () => { MarkUsed(); RefreshTray(); };

        Theme.Apply(_settings.Appearance);
        _hud = new HudWindow(_localizer, () => HudLook.Read(_settings.Store),
            KeepOverlayWhereDropped);

        // Login registration is touched only when a launch command can be found. Otherwise the
        // current registration is left alone.
        if (StartupRegistration.LaunchCommand() != null)
        {
            StartupRegistration.Apply(_settings.LaunchAtLogin);
        }

        _updatePanel = new UpdatePanel(_localizer);
        // The idle-time callback measures from the last MarkUsed call.
        _updater = new AppUpdater(_settings, _paths, _updatePanel, IsBusyForRestart,
            () => TimeSpan.FromTicks(DateTime.UtcNow.Ticks
                - System.Threading.Interlocked.Read(ref _lastUsedTicks)),
            version => _tray.ShowNotice(_localizer.L("update.title.completed"),
                _localizer.L("update.body.completed", version)),
            Quit);
        _updater.Start();

        _input = new InputThread(_interceptor);
        _input.Start();
        _clipboard = new WindowsClipboard(_input.WindowHandle);
        _owner = LoadOwner();

        // The rest of startup runs on the thread pool so the UI thread is not blocked. Until it
        // finishes, the fields it assigns are still null.
        _ = Task.Run(LoadStoreAndWire);
    }

    /// <summary>
    /// Any failure is logged and swallowed. The app keeps running with whatever was wired before
    /// the failure.
    /// </summary>
    private void LoadStoreAndWire()
    {
        try
        {
            _history = new HistoryStore(_paths.History, _paths.Blobs,
                PrivateFiles.Reassert)
            {
                MaxCount = _settings.HistoryMaxCount,
                TtlDays = _settings.HistoryTtlDays
            };
            _history.Load();
            if (_history.IsDegraded)
                Log.Error("history.jsonl holds rows from before the schema; nothing will be written to it");

            _watcher = new ClipboardWatcher(_clipboard, _history, _settings, _owner,
                _paths.Blobs, PrivateFiles.Reassert);
            // The watcher is subscribed before the listener starts, so the first clipboard change
            // already has a handler.
            _input.ClipboardChanged += _watcher.Notify;
            _input.StartClipboardListener();
            _paste = new WindowsPasteSink(_clipboard, _foreground,
                () => _settings.SeparateDictationHistory);

            // A non-empty path here replaces the microphone with audio read from that WAV file.
            var fileAudio = Environment.GetEnvironmentVariable("RALNOVIA_TEST_AUDIO");
            _capture = !string.IsNullOrEmpty(fileAudio)
                ? new WavFileCapture(fileAudio)
                : new WaveInCapture();

            var whisper = new WhisperCliEngine(
                Path.Combine(_appDirectory, "whisper", "whisper-cli.exe"), ResolveModelPath,
                ResolveVadPath, _paths.DictationTemp, new ShortPathProvider(),
                ResolvePreviewModelPath);
            _serverSession = new LorraliaSession(new ServerSecretStore(_paths.Root));
            _serverRecognition = new ServerRecognitionEngine(_serverSession, _settings, _paths);
            _serverSession.Changed += () => OnUi(() => _settingsWindow?.Refresh());
            _serverRecognition.Changed += () => OnUi(() => _settingsWindow?.Refresh());
            _whisperJob = new WorkerJob();
            _residentWhisper = new ResidentWhisperEngine(
                Path.Combine(_appDirectory, "whisper", "whisper-server.exe"),
                ResolveModelPath, ResolveVadPath, whisper, _whisperJob.Attach);
            _localSpeech = new LocalSpeechEngine(Path.Combine(_appDirectory, "ralnovia.exe"),
                () => LocalModelsDirectory, _whisperJob.Attach);
            // A missing dictionary or an IOException gives no hints. Other parse failures
            // propagate to the caller.
            _localSpeech.InitialHints = () =>
            {
                var path = _paths.DictionaryFile("ja");
                try
                {
                    return File.Exists(path)
                        ? DictionaryDocument.Parse(File.ReadAllText(path)).Hints().ToArray()
                        : Array.Empty<string>();
                }
                catch (IOException) { return Array.Empty<string>(); }
            };
            // Whisper stands in for the local engine only while the local bundle is not ready and
            // the whisper model file exists.
            _router = new RecognitionRouter(_settings,
                _residentWhisper, () => new WindowsSpeechEngine(),
                _serverRecognition, _localSpeech)
            {
                WhisperStandsInForLocal = () =>
                    !LocalJapaneseModels.IsReady(LocalModelsDirectory)
                    && File.Exists(ResolveModelPath())
            };
            // The first request happens before the coordinator exists. Later calls come from
            // settings changes, idle transitions and download completion.
            RequestRecognitionResources();

            var cues = new CuePlayer(Path.Combine(_appDirectory, "Resources", "Sounds"));
            _coordinator = new DictationCoordinator(_settings, _paths, _capture, _router,
                _paste, _paste, _foreground, cues, _hud, this, _input,
                text => _clipboard.WriteText(text, OwnWriteKind.Permanent));
            _coordinator.UsesUnicodeTyping = () => StrategyForForeground() == PasteStrategy.Unicode;

            // Recovery runs on the same marker path before a new WindowsOutputMute takes that path
            // over.
            var marker = Path.Combine(_paths.Root, "output-mute.pending");
            WindowsOutputMute.RecoverLeftover(marker);
            _outputMute = new WindowsOutputMute(marker);
            _coordinator.OutputMute = _outputMute;
            _coordinator.Preview = _router;
            // This can fire from threads other than the UI thread. Tray and updater work is
            // therefore marshalled through OnUi.
            _coordinator.PhaseChanged += phase =>
            {
                MarkUsed();
                _pump.SetRecording(phase.Kind == DictationPhaseKind.Recording);
                if (phase.Kind == DictationPhaseKind.Idle)
                    OnUi(() =>
                    {
                        // On return to idle, a local engine that is still warm is released when
                        // another engine is selected. Force is needed because the selection string
                        // has not changed.
                        _tray.SetTooltip("Ralnovia");
                        if (_settings.RecognitionEngine != "local_streaming"
                            && (_localSpeech?.IsWarm == true))
                            RequestRecognitionResources(force: true);
                        _updater.ApplyIfWaiting();
                    });
            };

            _keys = new VoiceKeyController(_coordinator, _settings);
            _keys.Latched += () => _tray.SetTooltip(_localizer.L("dictation.status.listening"));
            _interceptor.Configure(_settings.EnterCommit, _settings.EscCancel);

            // The pump needs _keys for its handler. WireInput runs before RegisterKeys so that
            // registered hotkeys already have handlers, and the pump starts last.
            _pump = new KeyEventPump(_recognizer, HandleDirectKey, _keys.Handle);
            WireInput();
            RegisterKeys();
            _pump.Start();

            // Subscribed only after everything it touches has been built.
            _settings.Store.Changed += OnSettingsChanged;
            // The popup is a WPF window, so it must be created on the UI thread.
            OnUi(() =>
            {
                _popup = new PopupWindow(_localizer, _history,
                    (entry, previous) => ChoosePopupEntry(entry, previous),
                    () => _settings.BackgroundStrength);
                _popup.SettingsRequested += ShowSettings;
                _popup.VisibilityChanged += visible =>
                {
                    _popupVisible = visible;
                    UpdateOwnUi();
                    MarkUsed();
                };
            });

            // Quiet, so a failed automatic download at startup shows no failure flash.
            if (_settings.RecognitionEngine == "local_streaming" && ModelIsMissing)
            {
                Log.Info("the local Japanese model bundle is missing; downloading it");
                _ = DownloadModelAsync(quiet: true);
            }
            Log.Info("ready");
        }
        catch (Exception e) { Log.Error("startup failed: " + e); }
    }

    /// <summary>
    /// These handlers run on the input thread and do no work themselves: they post events to the
    /// pump. Only ModifierEdge carries a real modifier and down state. The other kinds pass the
    /// fixed values LeftCtrl and false.
    /// </summary>
    private void WireInput()
    {
        _input.HotkeyPressed += id =>
        {
            MarkUsed();
            // The time is read when the key arrives, not when the pump dequeues the event.
            var time = KeyEventPump.DefaultClock();
            if (id == HotkeyPopup)
            {
                // The foreground window is captured before the dispatch. The popup can then return
                // to the window that was active at the key press.
                var previous = WindowHelpers.Foreground();
                OnUi(() => _popup?.ShowFor(previous));
            }
            else if (id == HotkeyPasteLast)
            {
                PasteLastDictation();
            }
            else if (id >= HotkeySlotBase)
            {
                _pump.Post(new KeyEvent(KeyEventKind.ComboPressed, time,
                    (RecordSlot)(id - HotkeySlotBase), ModifierKey.LeftCtrl, false));
            }
        };
        _input.HotkeyReleased += id =>
        {
            if (id >= HotkeySlotBase)
                _pump.Post(new KeyEvent(KeyEventKind.ComboReleased, KeyEventPump.DefaultClock(),
                    (RecordSlot)(id - HotkeySlotBase), ModifierKey.LeftCtrl, false));
        };
        _input.ModifierEdge += (modifier, isDown) => _pump.Post(
            new KeyEvent(KeyEventKind.ModifierEdge, KeyEventPump.DefaultClock(),
                RecordSlot.VoiceHold, modifier, isDown));
        _input.OtherKeyDown += () => _pump.Post(
            new KeyEvent(KeyEventKind.OtherKeyDown, KeyEventPump.DefaultClock(),
                RecordSlot.VoiceHold, ModifierKey.LeftCtrl, false));
        _input.PointerEvent += () => _pump.Post(
            new KeyEvent(KeyEventKind.Pointer, KeyEventPump.DefaultClock(),
                RecordSlot.VoiceHold, ModifierKey.LeftCtrl, false));
        _input.RecordingKey += action => _pump.Post(new KeyEvent(
            action == RecordingKeyAction.Cancel ? KeyEventKind.CancelKey : KeyEventKind.CommitKey,
            KeyEventPump.DefaultClock(), RecordSlot.VoiceHold, ModifierKey.LeftCtrl, false));
    }

    /// <summary>
    /// Only combo, commit and cancel events reach this method. Any other kind does nothing here.
    /// </summary>
    private void HandleDirectKey(KeyEvent keyEvent)
    {
        switch (keyEvent.Kind)
        {
            case KeyEventKind.ComboPressed:
                _keys.ComboPressed(keyEvent.Slot, keyEvent.Time);
                break;
            case KeyEventKind.ComboReleased:
                _keys.ComboReleased(keyEvent.Slot, keyEvent.Time);
                break;
            case KeyEventKind.CommitKey:
                _keys.CommitKey();
                break;
            case KeyEventKind.CancelKey:
                _keys.CancelKey();
                break;
        }
    }

    /// <summary>
    /// Before the router exists, the configured engine stands in for the effective one.
    /// </summary>
    private string EngineInUse => _router?.Effective() ?? _settings.RecognitionEngine;

    /// <summary>
    /// The selection joins the configured engine, the effective engine, the model and the VAD flag,
    /// for example "local_streaming&gt;whisper|small|False". If the selection is unchanged and
    /// force is not set, no work is done. Each accepted request bumps the generation, which tells
    /// older runs to stop.
    /// </summary>
    private void RequestRecognitionResources(bool force = false)
    {
        var selected = _settings.RecognitionEngine + ">" + EngineInUse + "|"
            + _settings.WhisperModelSetting + "|" + _settings.WhisperVad;
        if (!force && selected == _resourceSelection) return;
        _resourceSelection = selected;
        _localPreparationFailed = false;
        var generation = Interlocked.Increment(ref _resourceGeneration);
        _ = UpdateRecognitionResourcesAsync(generation);
    }

    private async Task UpdateRecognitionResourcesAsync(int generation)
    {
        try
        {
            var engine = EngineInUse;
            if (engine != "whisper" && _residentWhisper != null)
                await _residentWhisper.ReleaseAsync();
            // A newer request may have started during the release. If so, this run stops before it
            // loads anything.
            if (generation != Volatile.Read(ref _resourceGeneration)) return;
            if (engine != "local_streaming" && _localSpeech != null)
                await _localSpeech.ReleaseAsync();
            if (generation != Volatile.Read(ref _resourceGeneration)) return;
            if (engine == "whisper" && _residentWhisper != null)
                await _residentWhisper.PrewarmAsync();
            if (engine == "local_streaming" && _localSpeech != null)
                await _localSpeech.PrewarmAsync();
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            // The failure flag is set only by the latest run, and only while local_streaming is
            // selected.
            if (generation == Volatile.Read(ref _resourceGeneration)
                && _settings.RecognitionEngine == "local_streaming")
                _localPreparationFailed = true;
            Log.Warn("recognition preparation failed: " + e.GetType().Name);
        }
        finally { OnUi(() => _settingsWindow?.Refresh()); }
    }

    /// <summary>
    /// This can be raised off the UI thread, so the theme change goes through OnUi. The resource
    /// request does nothing unless a field in its selection string changed.
    /// </summary>
    private void OnSettingsChanged()
    {
        RequestRecognitionResources();
        _interceptor.Configure(_settings.EnterCommit, _settings.EscCancel);
        OnUi(() => Theme.Apply(_settings.Appearance));
        if (_history != null)
        {
            _history.MaxCount = _settings.HistoryMaxCount;
            _history.TtlDays = _settings.HistoryTtlDays;
            _history.ApplyLimits();
        }
    }

    private static string SettingKeyOf(int id) => id switch
    {
        HotkeyPopup => "hotKey",
        HotkeyPasteLast => "hotkey_paste_last",
        _ => AppSettings.SettingKeyOf((RecordSlot)(id - HotkeySlotBase))
    };

    /// <summary>
    /// Problems are gathered in a local map first. They replace _keyProblems under the lock in one
    /// step, so Settings never reads a half-built set. The popup key is added first, then
    /// paste-last, then the slot combos. Because the duplicate check looks at earlier
    /// registrations, the earlier key wins a clash.
    /// </summary>
    private void RegisterKeys()
    {
        var problems = new Dictionary<string, string>(StringComparer.Ordinal);
        _unavailableKeys = false;
        var (actions, shadowed) = KeyBindingPlan.Resolve(_settings);
        foreach (var lost in shadowed)
        {
            Log.Warn($"the key for {lost.Slot} ({lost.Spec}) is taken by {lost.LostTo} or could not be read");
            problems[AppSettings.SettingKeyOf(lost.Slot)] = _localizer.L(lost.LostTo != null
                ? "windows.settings.key.shadowed" : "windows.settings.key.unreadable");
        }
        var registrations = new List<HotkeyRegistration>();
        void AddCombo(int id, string spec, string defaultSpec, bool watchRelease)
        {
            // A spec that cannot be parsed falls back to the default. If neither parses, the key
            // is skipped without recording a problem.
            var combo = KeySpec.Parse(spec) ?? KeySpec.Parse(defaultSpec);
            if (combo == null) return;

            // A key that is already one of Ralnovia's own keys is not
            // registered a second time.
            if (registrations.Any(w => w.Combo == combo.Value))
            {
                Log.Warn($"the key {spec} is already one of Ralnovia's own keys; not registering it twice");
                _unavailableKeys = true;
                problems[SettingKeyOf(id)] = _localizer.L("windows.settings.key.shadowed");
                return;
            }

            // Only the default binding is checked: a key the user writes is
            // left up to them.
            if (KeySpec.Normalize(spec) == defaultSpec
                && LayoutCheck.ComboTypesACharacter(combo.Value))
            {
                Log.Warn($"the default key {spec} types a character on this keyboard layout; not registering it");
                _unavailableKeys = true;
                problems[SettingKeyOf(id)] = _localizer.L("windows.settings.key.typesCharacter");
                return;
            }
            registrations.Add(new HotkeyRegistration(id, combo.Value, watchRelease));
        }
        // Here a parse failure falls back to the popup key's default, "ctrl+alt+v".
        AddCombo(HotkeyPopup, _settings.PopupKey, "ctrl+alt+v", false);
        // "none" turns the paste-last-dictation shortcut off: the slot stays
        // unregistered, so the key means nothing until it is set again.
        if (!KeySpec.IsNone(_settings.PasteLastKey))
            AddCombo(HotkeyPasteLast, _settings.PasteLastKey, "ctrl+shift+alt+v", false);

        var gestureBindings = new List<GestureBinding>();
        foreach (var action in actions)
        {
            // Single-key gestures go to the recognizer and combos go to RegisterHotKey. Only hold
            // combos watch for key release.
            if (action.Single != null)
                gestureBindings.Add(new GestureBinding(action.Single.Value, action.Press, action.Slot));
            else if (action.Combo != null)
                AddCombo(HotkeySlotBase + (int)action.Slot, _settings.TriggerOf(action.Slot),
                    AppSettings.DefaultTriggerOf(action.Slot), action.Press == RecordPress.Hold);
        }
        _recognizer.SetBindings(gestureBindings);

        // 1409 is the Win32 error for a hotkey that is already registered.
        foreach (var failure in _input.SetHotkeys(registrations))
        {
            _unavailableKeys = true;
            Log.Warn($"RegisterHotKey failed for id {failure.Registration.Id}: error {failure.Error}" +
                     (failure.Error == 1409 ? " (another app already has this key)" : ""));
            problems[SettingKeyOf(failure.Registration.Id)] = _localizer.L(
                failure.Error == 1409 ? "windows.settings.key.taken" : "windows.settings.key.failed");
        }
        lock (_keyProblemsGate) { _keyProblems.Clear(); foreach (var entry in problems) _keyProblems[entry.Key] = entry.Value; }
    }

    public void ShowSettings()
    {
        // The window is built once and reused. Later calls only show it again.
        if (_settingsWindow == null)
        {
            var host = new SettingsHost
            {
                SuspendKeys = SuspendKeys,
                ResumeKeys = ResumeKeys,
                KeyProblem = key => { lock (_keyProblemsGate) return _keyProblems.TryGetValue(key, out var problem) ? problem : null; },
                ModelMissing = () => ModelIsMissing,
                LocalModelsReady = () => LocalJapaneseModels.IsReady(LocalModelsDirectory),
                LocalRecognizerWarm = () => _localSpeech?.IsWarm == true,
                LocalRecognizerFailed = () => _localPreparationFailed,
                PreviewModelInUse = ResolvePreviewModelPath,
                ModelInUse = () => ModelCatalog.UsablePath(_settings.WhisperModelSetting, _paths.Models),
                DownloadPercent = () => CurrentDownloadPercent,
                ModelsDirectory = _paths.Models,
                DictionaryFile = _paths.DictionaryFile,
                DownloadModel = () => _ = DownloadModelAsync(),
                CheckForUpdates = () => _ = _updater.CheckNowAsync(),
                Version = _updater.CurrentVersion,
                OpenSettingsFile = OpenSettingsFile,
                History = () => _history,
                DeleteHistory = includePins => _history?.RemoveAll(includePins) ?? 0,
                CountExpiring = days => _history?.CountExpiring(days) ?? 0,
                RunningApps = RunningApps,
                ServerSignedIn = () => _serverSession?.IsSignedIn == true,
                ServerOrigin = () => _serverSession?.Origin ?? "",
                ServerSignIn = cancel => _serverSession.SignInAsync(_settings.LorraliaOrigin, uri =>
                {
                    // The sign-in address opens in the default browser through the shell.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = uri.AbsoluteUri, UseShellExecute = true
                    });
                    return Task.CompletedTask;
                }, cancel),
                ServerSignOut = cancel => _serverSession.SignOutAsync(cancel),
                ServerPendingCount = () => _serverRecognition?.PendingCount ?? 0,
                ServerRetry = cancel => _serverRecognition.RetryAsync(text =>
                {
                    AddDictation(text);
                    // When history is missing, paused or declined, the retried text is written to
                    // the clipboard so it still reaches the user.
                    if (_history == null || _settings.HistoryPaused || _settings.ClipboardHistoryDeclined)
                        _clipboard.WriteText(text, OwnWriteKind.Permanent);
                }, cancel),
                ServerDiscard = () => _serverRecognition.DiscardPending()
            };
            _settingsWindow = new SettingsWindow(_localizer, _settings, host);
            _settingsWindow.VisibilityChanged += visible =>
            {
                _settingsVisible = visible;
                MarkUsed();
            };
            _settingsWindow.ActiveChanged += active =>
            {
                _settingsActive = active;
                UpdateOwnUi();
            };
        }
        _settingsWindow.Show();
    }

    // One interceptor is shared by both windows. Each window reports its own
    // state and the union is what the interceptor hears.
    private void UpdateOwnUi()
    {
        // The popup counts while it is visible, but Settings counts only while it is active.
        _interceptor.SetOwnUiActive(_popupVisible || _settingsActive);
    }

    /// <summary>
    /// Lists apps that have a main window, excluding this process. The names are sorted and
    /// duplicates removed without regard to case.
    /// </summary>
    private static IReadOnlyList<string> RunningApps()
    {
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // Reading a process that has already exited throws InvalidOperationException.
                    // Such processes are skipped.
                    if (process.MainWindowHandle != IntPtr.Zero && process.Id != Environment.ProcessId)
                        names.Add(process.ProcessName + ".exe");
                }
                catch (InvalidOperationException) { }
            }
        }
        return names.ToList();
    }

    /// <summary>
    /// Clears both hotkeys and gestures, so pressing a key while Settings records it triggers
    /// nothing. Settings can open before wiring finishes, hence the null check.
    /// </summary>
    private void SuspendKeys()
    {
        if (_input == null) return;
        _input.SetHotkeys(Array.Empty<HotkeyRegistration>());
        _recognizer.SetBindings(Array.Empty<GestureBinding>());
        Log.Info("keys suspended while a key is recorded in Settings");
    }

    /// <summary>
    /// A null _pump means wiring has not finished, and RegisterKeys will run then anyway.
    /// </summary>
    private void ResumeKeys()
    {
        if (_input == null || _pump == null) return;
        RegisterKeys();
        Log.Info("keys registered again from the settings");
        _settingsWindow?.Refresh();
    }

    private void ShowPopup()
        => _popup?.ShowFor(WindowHelpers.Foreground());

    /// <summary>
    /// Only text rows can be chosen. Other kinds are ignored.
    /// </summary>
    private void ChoosePopupEntry(ClipEntry entry, IntPtr previous)
    {
        var text = entry.Kind == "text" ? entry.Text : null;
        if (text == null) return;
        _ = Task.Run(async () =>
        {
            try
            {
                var wrote = _clipboard.WriteText(text, OwnWriteKind.Copy);
                // The sequence number goes to the watcher right after the write, before the result
                // is checked.
                _watcher.OwnCopySequence = _clipboard.SequenceNumber;
                if (!wrote) { Log.Warn("the chosen row could not be written to the clipboard"); return; }
                if (!_settings.AutoPaste || previous == IntPtr.Zero) return;
                WindowHelpers.Restore(previous);
                // The restored window gets 150 ms to take focus before the foreground is probed.
                await Task.Delay(150).ConfigureAwait(false);
                var target = _foreground.Current();
                // Elevated targets get a flash instead of synthesized keys. Any other non-external
                // target gets nothing beyond the clipboard.
                if (target == InsertionTargetKind.Elevated) { _hud.Flash("windows.flash.elevatedTarget"); return; }
                if (target != InsertionTargetKind.External) return;
                switch (StrategyForForeground())
                {
                    case PasteStrategy.ShiftInsert: KeyboardSynthesis.PostShiftInsert(); break;
                    case PasteStrategy.CopyOnly: break;
                    default: KeyboardSynthesis.PostCtrlV(); break;
                }
            }
            catch (Exception e) { Log.Error("paste: " + e.GetType().Name + ": " + e.Message); }
        });
    }

    private PasteStrategy StrategyForForeground()
    {
        var identity = ForegroundProbe.Identify();
        return PasteStrategies.Resolve(identity?.ExecutableName, _settings.PasteStrategyOverrides);
    }

    /// <summary>
    /// Paused or declined history records nothing. _history must be loaded before this is called.
    /// </summary>
    public void AddDictation(string text)
    {
        if (_settings.ClipboardHistoryDeclined || _settings.HistoryPaused) return;
        var entry = TextCapture.MakeEntry(text, _owner, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            "Ralnovia", "jp.ralnovia.app", _paths.Blobs, PrivateFiles.Reassert);
        if (entry != null) _history!.Add(entry);
    }

    /// <summary>
    /// When the target is not an external window, the text is copied and a flash shown instead of
    /// being typed.
    /// </summary>
    private void PasteLastDictation() => _ = Task.Run(() =>
    {
        var latest = _history?.Snapshot().FirstOrDefault(entry => entry.IsDictation && entry.Text != null);
        if (latest?.Text is not string text) { _hud.Flash("dictation.pasteLast.none"); return; }
        if (_foreground.Current() != InsertionTargetKind.External)
        {
            _clipboard.WriteText(text, OwnWriteKind.Permanent);
            _hud.Flash("dictation.pasteLast.copied");
            return;
        }
        TextInsertionDriver.DrivePaste(text, _settings.NewlineKey, () => true,
            _settings.SeparateDictationHistory, _paste);
    });

    /// <summary>
    /// When no usable file exists, this still returns the path where the model is expected. Callers
    /// such as ModelIsMissing then test that path themselves.
    /// </summary>
    private string ResolveModelPath() => ModelCatalog.UsablePath(_settings.WhisperModelSetting, _paths.Models)
        ?? Path.Combine(_paths.Models, ModelCatalog.Named(_settings.WhisperModelSetting).FileName);

    private string? ResolveVadPath()
    {
        if (!_settings.WhisperVad) return null;
        var path = Path.Combine(_paths.Models, ModelCatalog.Vad.FileName);
        return File.Exists(path) ? path : null;
    }

    private string LocalModelsDirectory => Path.Combine(_paths.Models, "local-streaming-ja-v1");

    /// <summary>
    /// Engines other than these two never report a missing model.
    /// </summary>
    private bool ModelIsMissing => _settings.RecognitionEngine switch
    {
        "local_streaming" => !LocalJapaneseModels.IsReady(LocalModelsDirectory),
        "whisper" => !File.Exists(ResolveModelPath()),
        _ => false
    };

    private string? ResolvePreviewModelPath()
    {
        var setting = _settings.PreviewModelSetting.Trim();
        if (setting.Length > 0)
        {
            // The file name alone identifies which model of the catalog.
            var candidate = Path.IsPathRooted(setting) ? setting
                : Path.Combine(_paths.Models, Path.GetFileName(setting));
            // A relative setting is reduced to its file name under the models directory, so
            // "sub/a.bin" becomes Models/a.bin. A catalog model must be complete there. An unknown
            // file only has to exist.
            var chosen = ModelCatalog.Find(Path.GetFileName(candidate));
            if (chosen?.IsCompleteAt(candidate) ?? File.Exists(candidate)) return candidate;
        }
        // Otherwise the small model is used, but only when it is complete. If it is not, there is
        // no preview model.
        var small = Path.Combine(_paths.Models, ModelCatalog.Small.FileName);
        return ModelCatalog.Small.IsCompleteAt(small) ? small : null;
    }

    private void KeepOverlayWhereDropped(Rect frame, bool resized)
    {
        // Dragging the pill switches the fixed anchors off; a resize keeps a
        // preset anchor unless the position is already custom.
        if (!resized || HudLook.Read(_settings.Store).Position == "custom")
        {
            _settings.Store.Write("hud_position", "custom", "bottom_center");
            _settings.Store.Write("hud_custom_x", frame.X, HudLook.Unset);
            _settings.Store.Write("hud_custom_y", frame.Y, HudLook.Unset);
        }
        if (resized)
        {
            // The size is stored rounded to whole units.
            _settings.Store.Write("hud_width", Math.Round(frame.Width), 0d);
            _settings.Store.Write("hud_height", Math.Round(frame.Height), 0d);
        }
        Log.Info($"hud: the overlay was {(resized ? "resized" : "moved")} to {frame}");
        _settingsWindow?.Refresh();
    }

    /// <summary>
    /// The updater will not restart the app while any of these is true.
    /// </summary>
    private bool IsBusyForRestart()
    {
        return _downloadingModel
            || _popupVisible
            || _settingsVisible
            || _coordinator is { Phase.Kind: not DictationPhaseKind.Idle };
    }

    private void MarkUsed()
        => Interlocked.Exchange(ref _lastUsedTicks, DateTime.UtcNow.Ticks);

    /// <summary>
    /// Only quitting from the menu applies a waiting update. The updater's own Quit callback skips
    /// this step.
    /// </summary>
    private void QuitFromMenu()
    {
        _updater.ApplyOnExit();
        Quit();
    }

    private void Quit()
    {
        _updatePanel.Release();
        _application.Shutdown();
    }

    /// <summary>
    /// Fetches the model the Settings selection names.
    /// </summary>
    private async Task DownloadModelAsync(bool quiet = false)
    {
        using var http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        var downloader = new ModelDownloader(http);

        // Only one download runs at a time. A second call returns at once.
        if (Interlocked.Exchange(ref _downloadingModel, true)) return;

        var progress = new Progress<double>(fraction =>
        {
            // Progress<T> posts its callbacks, so they can arrive after the download has ended.
            // Those late calls are dropped.
            if (!Volatile.Read(ref _downloadingModel)) return;
            var percent = Math.Clamp((int)(fraction * 100), 0, 100);
            _tray.SetTooltip("Ralnovia " + percent + "%");
            // Settings is refreshed only when the whole percent changes. A fraction of 0.437 shows
            // as 43.
            if (Interlocked.Exchange(ref _downloadPercentValue, percent) != percent)
                OnUi(() => _settingsWindow?.Refresh());
        });
        // Set to 0 before work starts, so Settings shows the download right away.
        Volatile.Write(ref _downloadPercentValue, 0);
        try
        {
            if (_settings.RecognitionEngine == "local_streaming")
            {
                await LocalJapaneseModels.InstallAsync(downloader, LocalModelsDirectory,
                    progress, _closing.Token).ConfigureAwait(false);
                // The engine is prewarmed only if local_streaming is still selected after the
                // install.
                if (_settings.RecognitionEngine == "local_streaming"
                    && _localSpeech != null)
                    await _localSpeech.PrewarmAsync().ConfigureAwait(false);
                Log.Info("the local Japanese model bundle is ready");
                _modelRetries = 0;
                _hud.Flash("windows.flash.modelReady");
                return;
            }

            var chosen = ModelCatalog.Named(_settings.WhisperModelSetting);
            if (!chosen.IsCompleteAt(Path.Combine(_paths.Models, chosen.FileName)))
            {
                Log.Info("downloading the model " + chosen.FileName);
                await downloader.DownloadAsync(chosen, _paths.Models, progress, _closing.Token)
                    .ConfigureAwait(false);
            }
            // The VAD file is fetched without progress, so it does not move the percent.
            if (!ModelCatalog.Vad.IsCompleteAt(Path.Combine(_paths.Models, ModelCatalog.Vad.FileName)))
            {
                await downloader.DownloadAsync(ModelCatalog.Vad, _paths.Models, null, _closing.Token)
                    .ConfigureAwait(false);
            }
            // Only fetched when the preview is turned on.
            if (_settings.ListeningDisplay != "instant"
                && ResolvePreviewModelPath() == null)
            {
                Log.Info("downloading the preview model " + ModelCatalog.Small.FileName);
                await downloader.DownloadAsync(ModelCatalog.Small, _paths.Models, progress, _closing.Token)
                    .ConfigureAwait(false);
            }

            Log.Info("the model " + chosen.FileName + " is ready");
            _hud.Flash("windows.flash.modelReady");
        }
        catch (Exception exception)
        {
            Log.Error("the model download failed: " + exception.GetType().Name + ": " + exception.Message);
            if (!quiet) _hud.Flash("windows.flash.modelFailed");
            // The retry schedules itself only for a missing local bundle. For whisper models this
            // call does nothing.
            _ = RetryLocalModelLaterAsync();
        }
        finally
        {
            _downloadingModel = false;
            Volatile.Write(ref _downloadPercentValue, -1);
            _tray.SetTooltip("Ralnovia");
            // Forced, because the model's availability changed while the selection string stayed
            // the same.
            RequestRecognitionResources(force: true);
            OnUi(_updater.ApplyIfWaiting);
            OnUi(() => _settingsWindow?.Refresh());
        }
    }

    /// <summary>
    /// Only one wait is pending at a time. The count grows with each failure and resets after a
    /// local install succeeds.
    /// </summary>
    private async Task RetryLocalModelLaterAsync()
    {
        if (_modelRetryWaiting || _settings.RecognitionEngine != "local_streaming"
            || !ModelIsMissing)
            return;
        _modelRetryWaiting = true;
        try
        {
            var delay = ModelRetry.Delay(++_modelRetries);
            Log.Info("the local Japanese model bundle will be fetched again in "
                + (int)delay.TotalMinutes + " min");
            await Task.Delay(delay, _closing.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return; }
        finally { _modelRetryWaiting = false; }
        // Checked again after the wait, because the engine or the files may have changed in the
        // meantime.
        if (_settings.RecognitionEngine == "local_streaming" && ModelIsMissing)
            await DownloadModelAsync(quiet: true).ConfigureAwait(false);
    }

    private void RefreshTray()
    {
        _tray.Refresh(new TrayState(_settings.HistoryPaused,
            _coordinator is { Phase.Kind: not DictationPhaseKind.Idle },
            _unavailableKeys, ModelIsMissing));
    }

    /// <summary>
    /// If the settings file does not exist yet, one value is written first so the store has a file
    /// to open.
    /// </summary>
    private void OpenSettingsFile()
    {
        if (!File.Exists(_paths.Settings))
            _settings.Store.Write("debug_log", _settings.DebugLog, false);
        Process.Start(new ProcessStartInfo
        {
            FileName = _paths.Settings,
            UseShellExecute = true
        });
    }

    private string LoadOwner()
    {
        try
        {
            if (File.Exists(_paths.MachineId))
            {
                var stored = File.ReadAllText(_paths.MachineId).Trim();
                if (stored.Length > 0) return stored;
            }
            // A missing or blank id is replaced by a new lowercase GUID, which is saved for later
            // runs.
            var generated = Guid.NewGuid().ToString().ToLowerInvariant();
            File.WriteAllText(_paths.MachineId, generated + "\n");
            PrivateFiles.Reassert(_paths.MachineId);
            return generated;
        }
        catch (IOException e)
        {
            // If the id cannot be read or written, a fresh id is used for this run only.
            Log.Warn("machine-id: " + e.Message);
            return Guid.NewGuid().ToString().ToLowerInvariant();
        }
    }

    /// <summary>
    /// The action is queued without waiting. Queued actions run in the order they were posted.
    /// </summary>
    private void OnUi(Action action) => _application.Dispatcher.BeginInvoke(action);

    public void Dispose()
    {
        // Cancelling first stops pending downloads and retry waits. Output is restored before the
        // engines are disposed, and the worker job after the engines attached to it.
        _closing.Cancel();
        _coordinator?.Cancel();
        _outputMute?.Restore();
        _localSpeech?.Dispose();
        _residentWhisper?.Dispose();
        _whisperJob?.Dispose();
        _serverSession?.Dispose();
        _updater?.Dispose();
        _pump?.Dispose();
        _capture?.Dispose();
        _input?.Dispose();
        _tray?.Dispose();
    }
}
