namespace Ralnovia.Core.Dictation;

/// <summary>
/// What ended a recording. The reasons are not equal: a speaker quiet after
/// speaking is the sound of a finished phrase, while a silence ruling made
/// before any speech is the device talking, not the user. Both reasons wait
/// for the final drain and feed the restart rule; only
/// <see cref="SilenceAfterSpeech"/> is delivered and remembered.
/// </summary>
public static class RecordingStopReasons
{
    /// <summary>True for the reasons that mean the device never delivered audio: those end the wait rather than waiting longer.</summary>
    public static bool IsIncomplete(this RecordingStopReason reason) =>
        reason is not RecordingStopReason.Manual and not RecordingStopReason.MaxDurationReached and not RecordingStopReason.SilenceAfterSpeech;
}

/// <summary>
/// The single owner of a recording's stop reason, claimed at most once per
/// recording even when silence, the hard limit, a second press, and a
/// mode-cycle torn recording all race to it.
///
/// The first claim names the reason for good: silence reacting to a second
/// keypress must not overwrite the reason the first one claimed.
/// </summary>
public sealed class RecordingStopArbitrator
{
    /// <summary>The reason that was claimed first this recording, or null while none has been.</summary>
    public RecordingStopReason? Chosen { get; private set; }

    /// <summary>
    /// Call this once per recording before any claim: while Chosen still holds the previous
    /// recording's reason, every Claim returns false.
    /// </summary>
    public void Reset() => Chosen = null;

    /// <summary>
    /// The first claim wins. A repeat of the same reason also returns false. Checking and setting
    /// are separate steps, so the once-only rule holds only while all claims come from one thread.
    /// </summary>
    public bool Claim(RecordingStopReason reason)
    {
        if (Chosen is not null) return false;
        Chosen = reason;
        return true;
    }
}

/// <summary>
/// Which post-processing a transcript gets on its way to insertion,
/// decided from the mode the recording was started in and why it stopped —
/// orthogonal on purpose: insertion only ever sees text, so
/// every combination is expressible and none needs its own code path.
///
/// The rule that overrides the mode: a recording that ended incomplete
/// never goes to the model, whatever the mode is; the skipped formatting
/// is flagged instead.
/// </summary>
public readonly record struct TranscriptPostProcessPlan(
    bool ShouldFormat,
    bool ShouldTranslate,
    bool WarnsSkipped)
{
    public static TranscriptPostProcessPlan Plan(DictationMode mode, RecordingStopReason reason)
    {
        // IsIncomplete is a deny-list: every reason except Manual, MaxDurationReached and
        // SilenceAfterSpeech counts as incomplete, including any reason added later.
        if (reason.IsIncomplete())
            return new TranscriptPostProcessPlan(false, false, WarnsSkipped: mode != DictationMode.Fast);
        // Example: Fast gives (false, false, false), Translate gives (true, true, false), and any
        // other mode formats without translating. An incomplete Translate gives (false, false,
        // true).
        return new TranscriptPostProcessPlan(mode != DictationMode.Fast, mode == DictationMode.Translate, false);
    }
}

public readonly record struct RecordingLimitDecision(RecordingLimitDecisionKind Kind, double AfterSeconds)
{
    /// <summary>
    /// <paramref name="elapsed"/> is <see cref="DictationController.ElapsedSeconds"/>
    /// — deliberately the same stopwatch dictation-stats durations use, which includes
    /// daemon loading and startup delay (see that property's comment for why that is
    /// fine) — never raw mic-callback wall time.
    /// </summary>
    public static RecordingLimitDecision Resolve(int maxSeconds, double elapsed)
    {
        // A zero or negative limit disables the hard stop; AfterSeconds is then 0 and carries no
        // meaning.
        if (maxSeconds <= 0) return new RecordingLimitDecision(RecordingLimitDecisionKind.HardStopDisabled, 0);
        // Example: with a limit of 120 and 47.5 elapsed, the stop is rescheduled after 72.5 s; at
        // exactly 120 or later it stops now.
        var remaining = maxSeconds - elapsed;
        return remaining > 0
            ? new RecordingLimitDecision(RecordingLimitDecisionKind.Reschedule, remaining)
            : new RecordingLimitDecision(RecordingLimitDecisionKind.StopNow, 0);
    }
}
