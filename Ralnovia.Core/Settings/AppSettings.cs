/*
 * Gives typed, defaulted access to the values in a SettingsStore, asking the store again on every
 * property access so later writes show up on the next read. The slot methods map each RecordSlot
 * to its setting key, its default trigger and its press mode, and any slot not named explicitly
 * falls through to the format entries. Strings that act as choices are narrowed to a known set,
 * and unrecognised or empty values give the default. Only the history pause and skip flags write
 * back to the store.
 */
using Ralnovia.Core.Dictation;
using Ralnovia.Core.Keys;
using Ralnovia.Core.Update;

namespace Ralnovia.Core.Settings;

/// <summary>
/// Typed access to the stored settings; each key's default is defined in one place.
/// </summary>
public sealed class AppSettings(SettingsStore store)
{
    public const string DefaultHandsfree = "ctrl+alt+z";
    public const string DefaultTranslate = "ctrl+alt+t";
    public const string DefaultFormat = "ctrl+alt+x";
    public const string DefaultPasteLast = "ctrl+shift+alt+v";
    public const string DefaultPopup = "ctrl+alt+v";
    public const string DefaultUpdateFeedUrl = "https://updates.example/windows/updates/";

    public SettingsStore Store { get; } = store;

    /// <summary>
    /// VoiceHold and VoicePlain have no default trigger, and "none" matches the fallback that
    /// TriggerOf uses for them.
    /// </summary>
    public static string DefaultTriggerOf(RecordSlot slot) => slot switch
    {
        RecordSlot.VoiceHandsfree => DefaultHandsfree, RecordSlot.Translate => DefaultTranslate,
        RecordSlot.VoiceFormat => DefaultFormat, _ => "none"
    };

    /// <summary>
    /// These keys must stay identical to the literals read in TriggerOf, or a trigger saved under
    /// one key would never be read back.
    /// </summary>
    public static string SettingKeyOf(RecordSlot slot) => slot switch
    {
        RecordSlot.VoiceHold => "voice_key_hold",
        RecordSlot.VoiceHandsfree => "voice_key_handsfree",
        RecordSlot.Translate => "record_key_translate",
        RecordSlot.VoicePlain => "voice_plain_key",
        _ => "voice_format_key",
    };

    public string TriggerOf(RecordSlot slot) => slot switch
    {
        RecordSlot.VoiceHold => Store.ReadString("voice_key_hold", "none"),
        RecordSlot.VoiceHandsfree => Store.ReadString("voice_key_handsfree", DefaultHandsfree),
        RecordSlot.Translate => Store.ReadString("record_key_translate", DefaultTranslate),
        RecordSlot.VoicePlain => Store.ReadString("voice_plain_key", "none"),
        _ => Store.ReadString("voice_format_key", DefaultFormat),
    };

    /// <summary>
    /// Hold-to-talk and hands-free slots have a fixed press mode, so only the other three slots
    /// consult stored settings.
    /// </summary>
    public RecordPress PressOf(RecordSlot slot) => slot switch
    {
        RecordSlot.VoiceHold => RecordPress.Hold,
        RecordSlot.VoiceHandsfree => RecordPress.Toggle,
        RecordSlot.Translate => ReadPress("record_press_translate"),
        RecordSlot.VoicePlain => ReadPress("voice_plain_press"),
        _ => ReadPress("voice_format_press"),
    };

    /// <summary>
    /// Only the exact string "hold" selects Hold; a missing key, "Hold" or any other text yields
    /// Toggle.
    /// </summary>
    private RecordPress ReadPress(string key) =>
        Store.ReadString(key, "toggle") == "hold" ? RecordPress.Hold : RecordPress.Toggle;

    public string PopupKey => Store.ReadString("hotKey", DefaultPopup);

    public string PasteLastKey => Store.ReadString("hotkey_paste_last", DefaultPasteLast);

    /// <summary>
    /// Only the exact value "format" selects Format; everything else, including a missing key,
    /// means Plain.
    /// </summary>
    public DictationFinish Finish => Store.ReadString("dictation_finish", "plain") == "format"
        ? DictationFinish.Format : DictationFinish.Plain;

    public bool EnterCommit => Store.ReadBool("enter_commit", true);

    /// <summary>esc_cancel</summary>
    public bool EscCancel => Store.ReadBool("esc_cancel", true);

    /// <summary>sounds</summary>
    public bool Sounds => Store.ReadBool("sounds", true);

    /// <summary>mute_output_while_listening</summary>
    public bool MuteOutputWhileListening => Store.ReadBool("mute_output_while_listening", true);

    /// <summary>auto_stop_silence</summary>
    public bool AutoStopSilence => Store.ReadBool("auto_stop_silence", true);

    /// <summary>auto_stop_silence_seconds</summary>
    public double AutoStopSilenceSeconds => Store.ReadDouble("auto_stop_silence_seconds", 10, 1.5, 30);

    /// <summary>
    /// Zero passes through unchanged, while any other value is raised to at least five, so a stored
    /// 3 becomes 5 and 120 stays 120.
    /// </summary>
    public int MaxRecordingSeconds => Store.ReadInt("max_recording_seconds", 300, 0, 86400) switch
    {
        0 => 0,
        int n => Math.Max(5, n),
    };

    public bool SpokenPunctuationEnabled => Store.ReadBool("spoken_punctuation", true);

    public bool WhisperVad => Store.ReadBool("whisper_vad", true);

    public string WhisperModelSetting => Store.ReadString("whisper_model", "");

    /// <summary>
    /// Unknown or empty values resolve through DefaultRecognitionEngine, which depends on
    /// SpokenLanguage; a stored "ja-JP" folds to "ja" and picks "local_streaming".
    /// </summary>
    public string RecognitionEngine => Store.ReadString("recognition_engine", "") switch
    {
        "windows_online" => "windows_online",
        "ralnovia_server" => "ralnovia_server",
        "local_streaming" => "local_streaming",
        "whisper" => "whisper",
        _ => DefaultRecognitionEngine,
    };

    /// <summary>Japanese defaults to local streaming recognition, every other language to Whisper.</summary>
    public string DefaultRecognitionEngine =>
        FoldedLanguageCode(SpokenLanguage) == "ja" ? "local_streaming" : "whisper";

    /// <summary>Origin of the translation service.</summary>
    public string LorraliaOrigin => Store.ReadString("lorralia_origin", "https://api.translate.example");

    public string ListeningDisplay => Ralnovia.Core.Dictation.ListeningDisplayPlan.Normalize(
        Store.ReadString("listening_display", "realtime_handsfree"));

    public string PreviewModelSetting => Store.ReadString("preview_model", "");

    public string InputDeviceId => Store.ReadString("input_device_uid", "");

    public bool SeparateDictationHistory => Store.ReadBool("separateDictationHistory", false);

    public bool DebugLog => Store.ReadBool("debug_log", false);

    public string InsertMode => Store.ReadString("ralnovia_insert_mode", "type");

    public NewlineKey NewlineKey => Store.ReadString("newline_key", "shift_return") switch
    {
        "return" => NewlineKey.Return,
        "unicode" => NewlineKey.Unicode,
        _ => NewlineKey.ShiftReturn,
    };

    /// <summary>The recognition language: left alone, the two letters of the UI language.</summary>
    public string SpokenLanguage
    {
        get
        {
            var v = Store.ReadString("spoken_language", "");
            // An empty stored value falls back to the current UI culture, so the result changes
            // with the UI language until a language is saved.
            return v.Length > 0
                ? v
                : System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        }
    }

    /// <summary>Lower case and without the region: 'ja-JP' is 'ja'.</summary>
    public static string FoldedLanguageCode(string raw)
    {
        // For example, " pt_BR " becomes "pt-br" and then "pt"; an empty string stays empty.
        var code = raw.Trim().Replace('_', '-').ToLowerInvariant();
        var separator = code.IndexOf('-');
        return separator < 0 ? code : code[..separator];
    }

    public int HistoryMaxCount => Store.ReadInt("historyMaxCount", 1000, 10, 10000);

    public int HistoryTtlDays
    {
        get
        {
            var raw = Store.ReadInt("historyTTLDays", 0, int.MinValue, int.MaxValue);
            // Only the listed periods are accepted, so a stored 14 reads as 0.
            return Array.IndexOf(new[] { 0, 1, 7, 30, 90, 365 }, raw) < 0
                ? 0
                : raw;
        }
    }

    public bool AutoPaste => Store.ReadBool("autoPaste", true);

    /// <summary>
    /// Any mode other than "light" or "dark", such as "Dark" with a capital, reads as "system".
    /// </summary>
    public string Appearance =>
        Store.ReadString("appearance", "system") is var mode && mode is "light" or "dark"
            ? mode
            : "system";

    public double BackgroundStrength => Store.ReadDouble("backgroundStrength", 0.5, 0, 1);

    public bool ClipboardHistoryDeclined => Store.ReadBool("clipboardHistoryDeclined", false);

    public bool HistoryPaused
    {
        get => Store.ReadBool("historyPaused", false);
        // The trailing false is passed through to the store exactly as in HistorySkipNext.
        set => Store.Write("historyPaused", value, false);
    }

    public bool HistorySkipNext
    {
        get => Store.ReadBool("historySkipNext", false);
        set => Store.Write("historySkipNext", value, false);
    }

    public IReadOnlyList<string> IgnoredApps => Store.ReadStringList("ignoredApps");

    public bool IgnoreAllAppsExceptListed => Store.ReadBool("ignoreAllAppsExceptListed", false);

    public bool LaunchAtLogin => Store.ReadBool("launchAtLogin", true);

    public string Language => Store.ReadString("language", "system");

    /// <summary>
    /// Anything except exactly "advanced" gives "basic".
    /// </summary>
    public string SettingsWindowMode => Store.ReadString("settings_window_mode", "basic") == "advanced" ? "advanced" : "basic";

    public IReadOnlyDictionary<string, string> PasteStrategyOverrides => Store.ReadStringMap("pasteStrategies");

    public bool UpdateCheckEnabled => Store.ReadBool("updateCheckEnabled", true);

    public bool AutoUpdateEnabled => Store.ReadBool("autoUpdateEnabled", true);

    /// <summary>
    /// The interval is read between 0 and UpdatePolicy.MaxIntervalHours, with UpdatePolicy
    /// supplying the default.
    /// </summary>
    public int UpdateCheckIntervalHours => Store.ReadInt("updateCheckIntervalHours", UpdatePolicy.DefaultIntervalHours, 0, UpdatePolicy.MaxIntervalHours);

    public string UpdateFeedUrl => Store.ReadString("updateFeedURL", DefaultUpdateFeedUrl);
}
