using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Ralnovia.Core;
using Ralnovia.Core.Logging;
using Ralnovia.Core.Settings;
using Ralnovia.Core.Update;
using Velopack;

namespace Ralnovia.App.Update;

// Owns the timer, the check, the download and the apply flow around Velopack's UpdateManager.
//
// UpdateCheckEnabled gates the timer and every automatic check, AutoUpdateEnabled only decides whether a
// found update downloads itself. A manual check started from Settings ignores both.
//
// A downloaded update waits until the app is idle or the user asks for it, so a running recording is
// not interrupted.
public sealed class AppUpdater : IDisposable
{
    private readonly AppSettings _settings;
    private readonly AppPaths _paths;
    private readonly UpdatePanel _panel;
    private readonly Func<bool> _isBusy;
    private readonly Func<TimeSpan> _unusedFor;
    private readonly Action<string> _announceQuietUpdate;
    private readonly Action _shutdown;
    private readonly DateTimeOffset _launchedAt = DateTimeOffset.Now;

    private readonly DispatcherTimer _timer;
    private readonly DispatcherTimer _quietTimer;
    private UpdateState _state;
    private UpdateManager? _manager;
    private UpdateInfo? _update;
    private CancellationTokenSource? _download;
    private bool _checking;
    private bool _waitingToRestart;
    private bool _quietPending;
    private VelopackAsset? _quietAsset;
    private bool _installRequested;
    private bool _applying;
    private bool _disposed;

    public string CurrentVersion { get; private set; } = Program.Version;

    public AppUpdater(AppSettings settings, AppPaths paths, UpdatePanel panel,
                      Func<bool> isBusy, Func<TimeSpan> unusedFor,
                      Action<string> announceQuietUpdate, Action shutdown)
    {
        _settings = settings;
        _paths = paths;
        _panel = panel;
        _isBusy = isBusy;
        _unusedFor = unusedFor;
        _announceQuietUpdate = announceQuietUpdate;
        _shutdown = shutdown;
        _quietTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        _quietTimer.Tick += (_, _) => TryApplyQuietly();

        _state = UpdateState.Load(paths.UpdateState);

        _timer = new DispatcherTimer(DispatcherPriority.Background);
        _timer.Tick += (_, _) =>
        {
            _timer.Stop();
            // The timer stays stopped while the check runs, so a slow check never overlaps a
            // second tick; TickAsync restarts it through Reschedule once it is done.
            _ = TickAsync();
        };

        _panel.UpdateRequested += OnUpdateRequested;
        _panel.Closed += OnPanelClosed;
    }

    // True when the running executable is registered as installed by the Setup; only then does Velopack
    // have anywhere it can replace files in.
    public bool IsInstalled { get; private set; }

    public void Start()
    {
        UpdateManager? local = null;
        try
        {
            // This manager only answers IsInstalled, CurrentVersion and the pending-restart
            // lookup. Checks build their own manager from the configured feed in CreateManager.
            local = new UpdateManager("https://updates.example/windows/updates/", null, null);
            IsInstalled = local.IsInstalled;
            if (IsInstalled)
            {
                SemanticVersion? version = local.CurrentVersion;
                if (version is not null)
                    CurrentVersion = version.ToString();
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // IsInstalled stays false here, so Reschedule never arms the timer and every check
            // reports "not installed".
            Log.Warn("update: the updater could not start: " + ex.GetType().Name + ": " + ex.Message);
        }

        Log.Info("update: running " + CurrentVersion + (IsInstalled
            ? ", installed"
            : ", not installed by the Setup; it cannot update itself")
            + (_settings.AutoUpdateEnabled
                ? "; updates install themselves"
                : "; updates are offered"));

        // A quiet install remembered before the last exit: say so once, in the tray, when it took.
        string? quietVersion = _state.QuietlyApplied;
        if (quietVersion is not null)
        {
            // Cleared before the comparison, so the tray message or the warning appears only once,
            // even if the app exits again straight away.
            Remember(_state with { QuietlyApplied = null });
            if (quietVersion == CurrentVersion)
            {
                Log.Info("update: running " + quietVersion + ", installed quietly");
                _announceQuietUpdate(quietVersion);
            }
            else
            {
                Log.Warn("update: the quiet install of " + quietVersion
                    + " did not take; still on " + CurrentVersion);
            }
        }
        else if (Program.UpdatedTo is { } updatedTo)
        {
            Log.Info("update: relaunched after updating to " + updatedTo);
            _panel.ShowCompleted(updatedTo);
        }

        // A restart can land between Velopack's download and a quiet install. Adopt whatever the original
        // installation left ready, then keep the same wait-for-idle policy instead of forcing a restart.
        ResumeDownloadedUpdate(local);

        Reschedule();
    }

    private void ResumeDownloadedUpdate(UpdateManager? local)
    {
        if (local is null || !IsInstalled || !_settings.AutoUpdateEnabled)
            return;
        try
        {
            VelopackAsset? asset = local.UpdatePendingRestart;
            // A pending asset that is not newer than the running version has already taken, or is
            // stale, and is ignored.
            if (asset is null || local.CurrentVersion is null || asset.Version <= local.CurrentVersion)
                return;

            Log.Info("update: " + asset.Version + " was downloaded earlier and is still waiting; "
                + "installing it once Ralnovia has gone unused");
            // The manager from Start is kept, because InstallQuietly needs one and no check has
            // run yet.
            _manager = local;
            _quietAsset = asset;
            _quietPending = true;
            _quietTimer.Start();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Log.Warn("update: could not look for a downloaded update: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    public Task CheckNowAsync() => CheckAsync(manual: true);

    // Called when recognition stops: a finished update that was waiting on the current dictation applies now.
    public void ApplyIfWaiting()
    {
        // A waiting explicit apply takes precedence over a quiet install.
        if (_waitingToRestart)
            Apply();
        else if (_quietPending && _installRequested)
            TryApplyQuietly();
    }

    // ---- scheduling ---------------------------------------------------------

    private async Task TickAsync()
    {
        TimeSpan? delay = UpdatePolicy.DelayUntilCheck(_settings.UpdateCheckEnabled,
            _settings.UpdateCheckIntervalHours, _launchedAt, _state.LastCheck, DateTimeOffset.Now);
        if (delay is { } wait && wait <= TimeSpan.Zero)
        {
            if (_checking || _download is not null || _waitingToRestart)
            {
                // A check, download or pending restart is still in progress: count this as a check so the
                // next one falls due a full interval from now.
                Remember(_state with { LastCheck = DateTimeOffset.Now });
            }
            else
            {
                await CheckAsync(manual: false);
            }
        }
        Reschedule();
    }

    private void Reschedule()
    {
        // Reschedule can run after Dispose when TickAsync finishes late. An uninstalled copy never
        // arms the timer, so it never checks on its own.
        if (_disposed || !IsInstalled)
            return;
        TimeSpan? delay = UpdatePolicy.DelayUntilCheck(_settings.UpdateCheckEnabled,
            _settings.UpdateCheckIntervalHours, _launchedAt, _state.LastCheck, DateTimeOffset.Now);
        // The wait is capped at RearmDelay so that changes to the interval or to
        // UpdateCheckEnabled take effect within one rearm. A null delay (checking switched off)
        // also falls back to RearmDelay, so the timer keeps re-reading the settings.
        TimeSpan wait = delay is { } seconds && seconds < UpdatePolicy.RearmDelay
            ? seconds
            : UpdatePolicy.RearmDelay;
        // Floor of one second: a check that is already overdue (a delay of zero or less) fires
        // after 1 s rather than straight away.
        _timer.Interval = wait < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : wait;
        _timer.Start();
    }

    // ---- checking -----------------------------------------------------------

    private async Task CheckAsync(bool manual)
    {
        // A manual check while a quiet install is pending offers that version instead of checking
        // again.
        if (manual && _quietPending && _quietAsset is not null)
        {
            _panel.ShowAvailable(_quietAsset.Version.ToString(), true);
            return;
        }
        // Automatic and manual checks are both blocked while anything is in flight. A manual one
        // only brings the panel forward.
        if (_checking || _download is not null || _waitingToRestart || _quietPending)
        {
            if (manual)
                _panel.Bring();
            return;
        }

        if (!IsInstalled)
        {
            if (manual)
                _panel.ShowNotInstalled();
            return;
        }

        UpdateManager? manager = CreateManager();
        if (manager is null)
        {
            Log.Warn("update: updateFeedURL is blank or not https; checking is off");
            if (manual)
                _panel.ShowCheckFailed();
            return;
        }

        _checking = true;
        try
        {
            UpdateInfo? update = await manager.CheckForUpdatesAsync();
            // LastCheck is written only after the feed answered, or after an automatic check
            // failed. A failed manual check leaves the schedule alone.
            Remember(_state with { LastCheck = DateTimeOffset.Now });

            if (update is null)
            {
                Log.Info("update: " + CurrentVersion + " is the latest" + (manual ? " (asked)" : ""));
                if (manual)
                    _panel.ShowUpToDate(CurrentVersion);
                return;
            }

            string version = update.TargetFullRelease.Version.ToString();
            Log.Info("update: " + version + " is available" + (manual ? " (asked)" : ""));
            _manager = manager;
            _update = update;
            // A manual check never downloads on its own, even with AutoUpdateEnabled; it always
            // goes through the offer.
            if (!manual && _settings.AutoUpdateEnabled)
            {
                // The hands-off path: download now and install once the app has gone idle.
                _ = DownloadQuietlyAsync();
            }
            else if (UpdatePolicy.ShouldOffer(version, _state.DismissedVersion, manual))
            {
                _panel.ShowAvailable(version, manual);
            }
            else
            {
                Log.Info("update: " + version + " was dismissed earlier; not offering it again unasked");
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A manual check reports the failure; a failed automatic check still counts as a check.
            Log.Warn("update: the check failed: " + ex.GetType().Name + ": " + ex.Message);
            if (manual)
                _panel.ShowCheckFailed();
            else
                Remember(_state with { LastCheck = DateTimeOffset.Now });
        }
        finally
        {
            _checking = false;
        }
    }

    // ---- downloading and applying -------------------------------------------

    private async Task DownloadQuietlyAsync()
    {
        if (_manager is null || _update is null || _download is not null)
            return;
        string version = _update.TargetFullRelease.Version.ToString();
        var cancellation = new CancellationTokenSource();
        _download = cancellation;
        try
        {
            Log.Info("update: downloading " + version + " quietly");
            await _manager.DownloadUpdatesAsync(_update, progress: null, cancelToken: cancellation.Token);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // No offer is shown for a failed quiet download: the next automatic check tries again on its
            // own, and the error for a path the user never asked for would only be noise.
            Log.Warn("update: the quiet download of " + version + " failed (the next check tries again): "
                + ex.GetType().Name + ": " + ex.Message);
            // Returning here leaves _quietPending false, so the next automatic check is not
            // blocked.
            return;
        }
        finally
        {
            // Cleared only if no newer download has replaced this one in the meantime.
            if (ReferenceEquals(_download, cancellation))
                _download = null;
            cancellation.Dispose();
        }

        // UpdatePendingRestart is read on Start, so a relaunch never downloads the same release twice.
        // Nothing changes on disk until InstallQuietly calls WaitExitThenApplyUpdates.
        Log.Info("update: " + version + " is downloaded; installing it once Ralnovia has gone unused for " + ((int)UpdatePolicy.QuietApplyIdle.TotalMinutes) + " minutes, or at quit");
        _quietAsset = _update.TargetFullRelease;
        _quietPending = true;
        _quietTimer.Start();
        // Tried at once, so an app that is already idle does not wait for the first thirty-second
        // tick.
        TryApplyQuietly();
    }

    private void OnUpdateRequested()
    {
        // With a quiet install pending, the download is already done. The request only drops the
        // idle requirement, and the install then goes ahead as soon as nothing is running.
        if (_quietPending)
        {
            _installRequested = true;
            TryApplyQuietly();
        }
        else
        {
            _ = DownloadAndApplyAsync();
        }
    }

    // A downloaded update installs itself once the app is idle; the re-check every thirty seconds catches
    // the moment that happens.
    private void TryApplyQuietly()
    {
        // Nothing left to install, or a restart is already under way: the re-check has no further
        // purpose.
        if (!_quietPending || _applying)
        {
            _quietTimer.Stop();
            return;
        }
        // Switched off after the download finished: installing it anyway is exactly what the switch
        // exists to stop.
        if (!_settings.AutoUpdateEnabled)
        {
            Log.Info("update: automatic updating was turned off; not installing the downloaded version");
            _quietPending = false;
            _quietTimer.Stop();
            return;
        }
        bool busy = _isBusy();
        // Once the user asked for it, install as soon as nothing is running; otherwise only when Ralnovia
        // has had nothing to do for a while.
        bool install = _installRequested
            ? !busy
            : UpdatePolicy.ShouldApplyQuietly(true, busy, _unusedFor());
        if (install)
            InstallQuietly(restart: true);
    }

    // Closing the app with a downloaded update still pending installs it without a restart.
    public void ApplyOnExit()
    {
        if (_quietPending && !_applying && _settings.AutoUpdateEnabled)
            InstallQuietly(restart: false);
    }

    private void InstallQuietly(bool restart)
    {
        if (_manager is null || _quietAsset is null)
            return;
        string version = _quietAsset.Version.ToString();
        // Cleared before the handoff so that a later tick or ApplyOnExit cannot install the same
        // asset twice. After a failure it stays cleared, and checks resume.
        _quietPending = false;
        _quietTimer.Stop();
        try
        {
            Log.Info("update: installing " + version + " quietly" + (restart ? " by restarting" : " at quit"));
            // Remembered before handing off: Start reports it once the installed version says the swap worked.
            Remember(_state with { QuietlyApplied = version });
            _manager.WaitExitThenApplyUpdates(_quietAsset, silent: true, restart: restart, restartArgs: []);
            if (restart)
            {
                // Set only on the restart path. It keeps ApplyOnExit, which runs during the
                // shutdown, from starting a second install.
                _applying = true;
                _shutdown();
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Remember(_state with { QuietlyApplied = null });
            Log.Warn("update: the quiet install of " + version + " failed (the next check tries again): "
                + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private async Task DownloadAndApplyAsync()
    {
        if (_manager is null || _update is null || _download is not null || _waitingToRestart)
            return;
        string version = _update.TargetFullRelease.Version.ToString();

        var cancellation = new CancellationTokenSource();
        _download = cancellation;
        _panel.ShowDownloading(version, 0);
        try
        {
            // Keeping the download separate from Apply is what lets a dictation finish before the app restarts.
            Log.Info("update: downloading " + version);
            await _manager.DownloadUpdatesAsync(_update,
                percent => _panel.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Progress arrives through BeginInvoke and can land after a cancel or after
                    // the download finished. Only the download that is still current updates the
                    // panel.
                    if (ReferenceEquals(_download, cancellation))
                        _panel.ShowDownloading(version, percent);
                })),
                cancelToken: cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            Log.Info("update: the download of " + version + " was cancelled");
            return;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Log.Error("update: the download of " + version + " failed: " + ex.GetType().Name + ": " + ex.Message);
            _panel.ShowUpdateFailed();
            return;
        }
        finally
        {
            if (ReferenceEquals(_download, cancellation))
                _download = null;
        }

        // Later can be pressed after the last byte arrived, in which case DownloadUpdatesAsync
        // returns normally. The token is checked again here, which is why it is disposed here and
        // not in the finally.
        if (cancellation.IsCancellationRequested)
        {
            Log.Info("update: " + version + " finished downloading after Later was pressed; not applying it");
            cancellation.Dispose();
            return;
        }
        cancellation.Dispose();
        // Set before Apply. If recognition is busy, this flag is what ApplyIfWaiting and the check
        // guards rely on until dictation ends.
        _waitingToRestart = true;
        Apply();
    }

    // Swap now if recognition is idle, otherwise say so in the tray and let ApplyIfWaiting catch it the
    // next time dictation ends. Either way nothing restarts until the new build has been downloaded.
    private void Apply()
    {
        if (_manager is null || _update is null)
            return;
        string version = _update.TargetFullRelease.Version.ToString();
        if (_isBusy())
        {
            Log.Info("update: " + version + " is downloaded; restarting once the dictation finishes");
            _panel.ShowWaiting(version);
            return;
        }
        try
        {
            // An explicit apply takes over any quiet install that is pending, so the two paths
            // never both hand off.
            _quietPending = false;
            _quietTimer.Stop();
            _applying = true;
            Log.Info("update: restarting to apply " + version);
            _manager.WaitExitThenApplyUpdates(_update.TargetFullRelease, silent: true, restart: true, restartArgs: []);
            _waitingToRestart = false;
            _shutdown();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Both flags are reset so that checks resume and the user can ask again. The
            // downloaded update itself stays with the manager.
            _waitingToRestart = false;
            _applying = false;
            Log.Error("update: applying " + version + " failed: " + ex.GetType().Name + ": " + ex.Message);
            _panel.ShowUpdateFailed();
        }
    }

    // ---- panel callbacks ----------------------------------------------------

    private void OnPanelClosed(UpdatePanelState closed, string? version)
    {
        switch (closed)
        {
            case UpdatePanelState.Available:
                // An explicit Later: never offer this version again on its own, a later release still is.
                if (version is not null)
                {
                    Log.Info("update: " + version + " dismissed");
                    // Only one version is remembered. Dismissing a newer one replaces the older
                    // entry.
                    Remember(_state with { DismissedVersion = version });
                }
                break;
            case UpdatePanelState.Downloading:
                // Cancelling stops the download; DownloadAndApplyAsync sees the cancellation and does not apply.
                _download?.Cancel();
                break;
        }
    }

    private UpdateManager? CreateManager()
    {
        // FeedUri gives null for a blank or non-https feed URL.
        Uri? feed = UpdatePolicy.FeedUri(_settings.UpdateFeedUrl);
        return feed is null
            ? null
            : new UpdateManager(feed.AbsoluteUri, null, null);
    }

    private void Remember(UpdateState state)
    {
        // The in-memory state is updated first, so this session behaves the same even when the
        // file cannot be written.
        _state = state;
        try
        {
            state.Save(_paths.UpdateState);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Losing this file only means the next launch may check a little soon; it is never fatal.
            Log.Warn("update: update-state.json could not be written: " + ex.Message);
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // Dispose is idempotent. Cancelling the download ends DownloadAndApplyAsync through its
        // cancellation path.
        _disposed = true;
        _timer.Stop();
        _quietTimer.Stop();
        _download?.Cancel();
    }
}
