/*
 * Holds the bundle of delegates and values through which the settings panes query and drive the
 * running app. Each member is init-only and starts as a no-op or empty answer, so panes can call
 * any member without checking for null. The panes read the query delegates inside their fill
 * actions, so each Refresh shows the app's current state, and they call the action delegates from
 * buttons and choices.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ralnovia.Core.Clipboard;

namespace Ralnovia.App.Settings;

/// <summary>
/// What the settings window asks of the running app. AppHost fills every member; a window built
/// without it (the snapshot) gets harmless defaults: no key problems, no model or download state,
/// no history, not signed in.
/// </summary>
public sealed class SettingsHost
{
    public Action SuspendKeys { get; init; } = () => { };
    /// <summary>
    /// The keys pane calls this after writing a press setting, so the new press takes effect
    /// immediately.
    /// </summary>
    public Action ResumeKeys { get; init; } = () => { };
    /// <summary>
    /// A null result means no problem; the default reports none for every key.
    /// </summary>
    public Func<string, string?> KeyProblem { get; init; } = _ => null;

    public Func<bool> ModelMissing { get; init; } = () => false;
    public Func<bool> LocalModelsReady { get; init; } = () => false;
    public Func<bool> LocalRecognizerWarm { get; init; } = () => false;
    public Func<bool> LocalRecognizerFailed { get; init; } = () => false;
    public Func<string?> PreviewModelInUse { get; init; } = () => null;
    public Func<string?> ModelInUse { get; init; } = () => null;
    /// <summary>
    /// A non-null percent means a download is running; ModelState checks it before anything else.
    /// </summary>
    public Func<int?> DownloadPercent { get; init; } = () => null;
    /// <summary>
    /// ModelsDirectory is joined with each model's file name to tell whether that model is already
    /// downloaded.
    /// </summary>
    public string ModelsDirectory { get; init; } = "";
    /// <summary>
    /// By default the dictionary file is named after the language, e.g. "ja" gives "ja.tsv".
    /// </summary>
    public Func<string, string> DictionaryFile { get; init; } = language => language + ".tsv";
    public Action DownloadModel { get; init; } = () => { };

    public Action CheckForUpdates { get; init; } = () => { };
    public string Version { get; init; } = "";
    public Action OpenSettingsFile { get; init; } = () => { };

    public Func<HistoryStore?> History { get; init; } = () => null;
    /// <summary>
    /// The history pane passes true for "delete all" and false for "keep pins", and shows the
    /// returned count as the number deleted.
    /// </summary>
    public Func<bool, int> DeleteHistory { get; init; } = _ => 0;
    /// <summary>
    /// Given a number of days, this returns how many items that limit would remove; the pane asks
    /// for confirmation only when it is above zero.
    /// </summary>
    public Func<int, int> CountExpiring { get; init; } = _ => 0;
    public Func<IReadOnlyList<string>> RunningApps { get; init; } = () => Array.Empty<string>();

    public Func<bool> ServerSignedIn { get; init; } = () => false;
    public Func<string> ServerOrigin { get; init; } = () => "";
    /// <summary>
    /// Sign-in, sign-out and retry each take a token; the account button cancels sign-in or
    /// sign-out through it.
    /// </summary>
    public Func<CancellationToken, Task> ServerSignIn { get; init; } = _ => Task.CompletedTask;
    public Func<CancellationToken, Task> ServerSignOut { get; init; } = _ => Task.CompletedTask;
    public Func<CancellationToken, Task> ServerRetry { get; init; } = _ => Task.CompletedTask;
    public Func<int> ServerPendingCount { get; init; } = () => 0;
    public Action ServerDiscard { get; init; } = () => { };
}
