namespace Ralnovia.Core.Update;

/// <summary>
/// When Ralnovia looks for a new version, and when it acts on what it finds. None of it depends
/// on a shell or an OS, so the resident keeps one clock on every platform instead of one timer
/// per shell. The day-long cadence lives in the store, beside the rest of the user's data.
/// </summary>
public static class UpdatePolicy
{
    /// <summary>Twenty-four hours: a question you opened the app to read is already answered.
    /// This is the value the setting boxes display, so the two never disagree.</summary>
    public const int DefaultIntervalHours = 24;

    /// <summary>One year: the longest interval between checks.</summary>
    public const int MaxIntervalHours = 8760;

    /// <summary>How long after a launch the first check runs. A relaunch inside that window must
    /// still be asked, so the wait is the honest upper bound on that promise, not its floor: the
    /// timestamp is stamped when the check answers, and times measured before it were what
    /// skipped the question. On a metered line this is also the cost of opening the app once to
    /// see what it does.</summary>
    public static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(30);

    /// <summary>A fresh window after this much idle time.</summary>
    public static readonly TimeSpan QuietApplyIdle = TimeSpan.FromMinutes(5);

    /// <summary>Patience while the version itself is in doubt: a failed check is retried once,
    /// but never at the first check's thirty seconds and never behind the real one.</summary>
    public static readonly TimeSpan RearmDelay = TimeSpan.FromMinutes(30);

    /// <summary>Delay until the next check, from the recorded state and the present. The first
    /// launch after the user opts in, and any recorded time that is not a plausible past moment,
    /// wait out <see cref="FirstCheckDelay"/>; a check overdue by the cadence already runs.</summary>
    public static TimeSpan? DelayUntilCheck(
        bool enabled, int intervalHours, DateTimeOffset launchedAt,
        DateTimeOffset? lastCheck, DateTimeOffset now)
    {
        // Disabled, or a zero or negative interval, means no check is scheduled. MaxIntervalHours
        // is not applied here.
        if (!enabled || intervalHours <= 0)
        {
            return null;
        }
        // A last check later than now is not trusted and falls back to launch plus thirty seconds.
        // For example, a check at 10:00 with a 24-hour interval is due at 10:00 the next day.
        var due = lastCheck is { } at && at <= now
            ? at + TimeSpan.FromHours(intervalHours)
            : launchedAt + FirstCheckDelay;
        // The result is negative when the check is already overdue.
        return due - now;
    }

    /// <summary>Whether a finished check is worth telling the user about: anything newer, or the
    /// same check they asked for. What they dismissed stays dismissed until something newer.</summary>
    public static bool ShouldOffer(string version, string dismissedVersion, bool manual) =>
        manual || !string.Equals(version, dismissedVersion, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// All three conditions must hold, and exactly five idle minutes is enough.
    /// </summary>
    public static bool ShouldApplyQuietly(bool autoUpdate, bool busy, TimeSpan unusedFor) =>
        autoUpdate && !busy && unusedFor >= QuietApplyIdle;

    /// <summary>Only an HTTPS feed is trusted. Plain HTTP is honoured only against loopback,
    /// which is what a release directory tested on a developer's machine looks like.</summary>
    public static Uri? FeedUri(string? setting)
    {
        // Surrounding whitespace is trimmed. Relative URIs are rejected.
        if (string.IsNullOrWhiteSpace(setting)
            || !Uri.TryCreate(setting.Trim(), UriKind.Absolute, out var uri))
        {
            return null;
        }
        if (uri.Scheme == Uri.UriSchemeHttps)
        {
            return uri;
        }
        // Any scheme other than HTTPS, or HTTP to a loopback host, gives null.
        return uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback ? uri : null;
    }
}
