/*
 * Tests the settings store through AppSettings. The cases cover writes that survive reopening,
 * writes of a default that remove their key, and unreadable files or bad values that fall back.
 * Open builds a SettingsStore, loads it and wraps it, optionally recording each path written;
 * every test uses its own temp root.
 */
using Ralnovia.Core.Dictation;
using Ralnovia.Core.Settings;

namespace Ralnovia.Tests;

public class SettingsTests
{
    private static AppSettings Open(string path, List<string>? written = null)
    {
        // written.Add is told each path the store writes, and null means no observer.
        var store = new SettingsStore(path, written == null ? null : written.Add);
        store.Load();
        return new AppSettings(store);
    }

    [Fact]
    public void ChangedSettingsSurviveARestartAndDefaultsAreNotStored()
    {
        using var root = new TempRoot();
        var written = new List<string>();
        var settings = Open(root.Paths.Settings, written);
        Assert.Null(settings.Store.LoadProblem);
        var changes = 0;
        settings.Store.Changed += () => changes++;
        settings.HistoryPaused = true;
        settings.HistorySkipNext = true;
        settings.HistorySkipNext = false;                     // back to its default: the key goes
        // Write takes the key, the value and the default; 250 differs from the default 1000, so it
        // is stored.
        settings.Store.Write("historyMaxCount", 250, 1000);
        settings.Store.Write("newline_key", "return", "shift_return");
        settings.Store.WriteStringList("ignoredApps", ["a.exe", "b.exe"]);
        // The six changes are paused, skip-next on, skip-next off, the two Writes and the list.
        // The change back to a default also raises Changed.
        Assert.Equal(6, changes);
        // Every write went to the one settings file.
        Assert.Equal([root.Paths.Settings], written.Distinct());

        var reopened = Open(root.Paths.Settings);
        Assert.Null(reopened.Store.LoadProblem);
        Assert.True(reopened.HistoryPaused);
        Assert.False(reopened.HistorySkipNext);
        Assert.Equal(250, reopened.HistoryMaxCount);
        Assert.Equal(NewlineKey.Return, reopened.NewlineKey);
        Assert.Equal(["a.exe", "b.exe"], reopened.IgnoredApps);
        var file = File.ReadAllText(root.Paths.Settings);
        // The saved file carries schemaVersion 1, which a later load requires.
        Assert.Contains("\"schemaVersion\": 1", file);
        Assert.DoesNotContain("historySkipNext", file);
    }

    [Theory]
    [InlineData("{\"schemaVersion\": 2, \"historyPaused\": true}", "unknown schemaVersion")]
    [InlineData("{\"historyPaused\": true}", "unknown schemaVersion")]
    [InlineData("[1, 2]", "not a JSON object")]
    [InlineData("{\"historyPaused\": tr", "could not be parsed")]
    public void AnUnreadableFileStartsFromDefaults(string contents, string problem)
    {
        using var root = new TempRoot();
        File.WriteAllText(root.Paths.Settings, contents);
        var settings = Open(root.Paths.Settings);
        // A missing or unknown schemaVersion, a non-object root or broken JSON each leave
        // LoadProblem set and the settings at their defaults.
        Assert.Contains(problem, settings.Store.LoadProblem);
        Assert.False(settings.HistoryPaused);
    }

    [Fact]
    public void ValuesOfTheWrongKindOrOutOfRangeFallBack()
    {
        using var root = new TempRoot();
        File.WriteAllText(root.Paths.Settings, """
            { "schemaVersion": 1, "sounds": "false", "historyMaxCount": 5, "historyTTLDays": 14,
              "max_recording_seconds": 2, "auto_stop_silence_seconds": 99.5, "backgroundStrength": "x",
              "appearance": "blue", "recognition_engine": "cloud", "spoken_language": "ja_JP",
              "newline_key": "unicode", "ignoredApps": ["a.exe", 3, null],
              "pasteStrategies": { "a.exe": "shift_insert", "b.exe": 1, "c.exe": { } } }
            """);
        var settings = Open(root.Paths.Settings);
        // The string "false" is not a boolean, so Sounds stays true.
        Assert.True(settings.Sounds);
        // Out-of-range numbers do not read back as written: 5 becomes 10, 2 becomes 5, and 99.5
        // becomes 30. historyTTLDays 14 reads as 0.
        Assert.Equal(10, settings.HistoryMaxCount);
        Assert.Equal(0, settings.HistoryTtlDays);
        Assert.Equal(5, settings.MaxRecordingSeconds);
        Assert.Equal(30, settings.AutoStopSilenceSeconds);
        Assert.Equal(0.5, settings.BackgroundStrength);
        Assert.Equal("system", settings.Appearance);
        // The unknown engine "cloud" reads as local_streaming while spoken_language is ja_JP. Once
        // the language becomes en-US, the engine reads as whisper.
        Assert.Equal("local_streaming", settings.RecognitionEngine);
        Assert.Equal(NewlineKey.Unicode, settings.NewlineKey);
        // Only string items survive: 3 and null in the list, and non-string strategy values, are
        // dropped.
        Assert.Equal(["a.exe"], settings.IgnoredApps);
        Assert.Equal(new Dictionary<string, string> { ["a.exe"] = "shift_insert" }, settings.PasteStrategyOverrides);

        settings.Store.Write("spoken_language", "en-US", "");
        settings.Store.Write("max_recording_seconds", 0, 300);
        settings.Store.Write("historyTTLDays", 30, 0);
        // AppSettings sees each store write at once, with no reload.
        Assert.Equal("whisper", settings.RecognitionEngine);
        Assert.Equal(0, settings.MaxRecordingSeconds);
        Assert.Equal(30, settings.HistoryTtlDays);
        // Reset removes the keys, so historyTTLDays reads 0 again and appearance leaves the file.
        settings.Store.Reset(["historyTTLDays", "appearance"]);
        Assert.Equal(0, settings.HistoryTtlDays);
        Assert.DoesNotContain("appearance", File.ReadAllText(root.Paths.Settings));
    }
}
