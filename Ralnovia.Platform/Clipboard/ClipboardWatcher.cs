using Ralnovia.Core.Clipboard;
using Ralnovia.Core.Logging;
using Ralnovia.Core.Seams;
using Ralnovia.Core.Settings;
using Ralnovia.Platform.Input;
using Ralnovia.Platform.Interop;

namespace Ralnovia.Platform.Clipboard;

// Records each clipboard change in the history: the text only, honouring the exclude and
// viewer-ignore markers, the pause, the one-shot skip, the declined history and the ignored
// apps; the app's own restores and the popup's own copy are not recorded again.
[UnverifiedOnWindows("C1")]
public sealed class ClipboardWatcher
{
    private readonly WindowsClipboard _clipboard;
    private readonly HistoryStore _history;
    private readonly AppSettings _settings;
    private readonly string _owner;
    private readonly string _blobsDirectory;
    private readonly Action<string> _afterWrite;

    // Changes are read one at a time, away from the input thread that hears them: opening the
    // clipboard may wait on the app that holds it.
    private readonly object _gate = new();
    private Task _reading = Task.CompletedTask;
    private long _lastSequence = -1;
    private long _ownCopySequence = -1;

    public ClipboardWatcher(WindowsClipboard clipboard, HistoryStore history, AppSettings settings,
        string owner, string blobsDirectory, Action<string> afterWrite)
    {
        _clipboard = clipboard;
        _history = history;
        _settings = settings;
        _owner = owner;
        _blobsDirectory = blobsDirectory;
        _afterWrite = afterWrite;
    }

    // The sequence number of the popup's own copy of a history row.
    public long OwnCopySequence
    {
        // Written from another thread than the one running Read, hence the interlocked exchange.
        set => Interlocked.Exchange(ref _ownCopySequence, value);
    }

    public void Notify()
    {
        // Each read is chained onto the previous one, so reads run strictly in order on the pool.
        // Read catches everything, so an earlier read never leaves a faulted task for the next
        // one.
        lock (_gate) _reading = _reading.ContinueWith(_ => Read(), TaskScheduler.Default);
    }

    private void Read()
    {
        try
        {
            var sequence = _clipboard.SequenceNumber;
            // Repeated notifications for one change are dropped here. The sequence is recorded
            // before the pause check, so a change seen while paused is not picked up later.
            if (sequence == _lastSequence) return;
            _lastSequence = sequence;
            if (_settings.ClipboardHistoryDeclined || _settings.HistoryPaused) return;

            var (executable, own) = Source();
            if (!Allowed(executable)) return;

            var text = _clipboard.ReadTextForHistory(out var excluded);
            if (excluded || text == null) return;

            // Checked last: the app's own write marks its sequence just after the change.
            if (sequence == _clipboard.LastRestoreSequence
                || sequence == Interlocked.Read(ref _ownCopySequence)) return;
            // The one-shot skip is used up only by a change that would otherwise be recorded.
            // Ignored apps, excluded data and the app's own writes leave it set.
            if (_settings.HistorySkipNext)
            {
                _settings.HistorySkipNext = false;
                Log.Info("one clipboard change left out of the history, as asked");
                return;
            }

            var entry = TextCapture.MakeEntry(text, _owner, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                own ? null : executable, null, _blobsDirectory, _afterWrite);
            if (entry != null) _history.Add(entry);
        }
        catch (Exception e)
        {
            Log.Error($"clipboard history: {e.GetType().Name}: {e.Message}");
        }
    }

    // The app that put the data there: the clipboard's owner window, else the window in front
    // (an app that empties the clipboard without a window leaves no owner).
    private static (string? Executable, bool Own) Source()
    {
        var window = NativeMethods.GetClipboardOwner();
        if (window == nint.Zero) window = NativeMethods.GetForegroundWindow();
        if (window == nint.Zero) return (null, false);
        NativeMethods.GetWindowThreadProcessId(window, out var processId);
        // Own is true when the owning window belongs to this process.
        return (ForegroundProbe.ExecutableNameOf(processId), processId == (uint)Environment.ProcessId);
    }

    // The listed apps are left out, or with IgnoreAllAppsExceptListed they are the only ones kept.
    private bool Allowed(string? executable)
    {
        // A null executable is never listed. It is kept normally and dropped under
        // IgnoreAllAppsExceptListed.
        var listed = executable != null && _settings.IgnoredApps.Any(name =>
            string.Equals(name, executable, StringComparison.OrdinalIgnoreCase));
        return _settings.IgnoreAllAppsExceptListed ? listed : !listed;
    }
}
