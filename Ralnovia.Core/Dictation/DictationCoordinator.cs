using System.Diagnostics;
using Ralnovia.Core.Logging;
using Ralnovia.Core.Recognition;
using Ralnovia.Core.Seams;
using Ralnovia.Core.Settings;
using Ralnovia.Core.Text;

namespace Ralnovia.Core.Dictation;

/// <summary>
/// Runs one dictation at a time through Idle, Recording, Processing and back to Idle. State is read
/// and changed only under _gate. Every start and every cancel bumps _generation. Callbacks, timers
/// and the processing task capture the generation they belong to and do nothing once it has moved
/// on.
/// </summary>
public sealed class DictationCoordinator
{
    // A cue takes time to be heard — a few tenths of a second. Lowering the music
    // before the sound itself has played would mostly defeat the cue.
    private static readonly TimeSpan MuteAfterCue = TimeSpan.FromMilliseconds(350);

    // A short wait before the notice appears, so a recognition that starts
    // quickly shows nothing at all.
    private static readonly TimeSpan PreparingNotice = TimeSpan.FromMilliseconds(400);

    private readonly AppSettings _settings;
    private readonly AppPaths _paths;
    private readonly IAudioCapture _capture;
    private readonly IRecognitionEngine _engine;
    private readonly IPasteSink _paste;
    private readonly ITypingSink _typing;
    private readonly IForegroundProbe _foreground;
    private readonly ICuePlayer _cues;
    private readonly IDictationFeedback _feedback;
    private readonly ITranscriptHistory _history;
    private readonly IRecordingKeyHook _keyHook;
    private readonly Action<string> _copyToClipboard;

    private readonly object _gate = new();
    private readonly RecordingStopArbitrator _arbitrator = new();
    private DictationPhase _phase = DictationPhase.Idle;
    private RecordingSession? _session;
    private CancellationTokenSource? _processing;
    private System.Threading.Timer? _limitTimer;
    /// <summary>
    /// Goes up on each Start and each Cancel, never down. A captured value that no longer matches
    /// marks work for an abandoned recording.
    /// </summary>
    private int _generation;
    private string? _lastTranscript;
    /// <summary>
    /// Reset to a completed task for every clip. It is replaced only when an incremental or live
    /// engine has a start-up that processing must wait for.
    /// </summary>
    private Task _recognitionStarted = Task.CompletedTask;

    /// <summary>
    /// The background recognition of the clip being recorded, owned by this
    /// coordinator rather than the view: the UI thread is busiest exactly while
    /// somebody is dictating, and the clip must be fed without waiting for it.
    /// Null when no background preview is wanted or a word-based engine is
    /// transcribing live instead.
    /// </summary>
    private PreviewLoop? _preview;
    private bool _liveText;

    // Set while the language's resources are still loading, after the short
    // wait has passed without the recognition having started.
    private bool _preparing;

    /// <summary>
    /// Cancels this clip's recognition when a latch supersedes it, or the
    /// moment capture stops. Without it, a <see cref="ILiveRecognitionEngine"/>
    /// typing the clip's words could keep typing afterwards — into whatever
    /// application has the focus by then rather than the one where the
    /// dictation was started.
    /// </summary>
    private CancellationTokenSource? _recognitionLifetime;

    /// <summary>
    /// The engine this clip is handed to: the configured engine, or the one
    /// its first chunk selected while the language was still unknown.
    /// </summary>
    private IRecognitionEngine? _recordingEngine;

    private AudioFramePump? _audioPump;

    public Func<bool> UsesUnicodeTyping { get; set; } = () => false;

    /// <summary>
    /// Assigned by the platform entry point when it has downloaded preview models.
    /// Null means live words are off — as they are whenever the preview model is
    /// not on this PC.
    /// </summary>
    public IPreviewEngine? Preview { get; set; }

    /// <summary>
    /// Asked to lower the music and video while the microphone is open, and to
    /// restore the level when listening ends. Assigned by the platform entry
    /// point; null keeps the dictation's cues as the only sound it makes.
    /// </summary>
    public IOutputMute? OutputMute { get; set; }

    /// <summary>
    /// Lowers the music for the given recording, unless that recording has
    /// already stopped; if it stops while the music is being lowered, the
    /// level is restored again.
    /// </summary>
    private void EngageOutputMute(int generation)
    {
        // Copied once, so a reassignment of the property during the lock and the Engage call
        // cannot split this method across two different mutes.
        var mute = OutputMute;
        if (mute == null) return;

        lock (_gate)
        {
            // The delay is up: stopping may already be the state of affairs. Do
            // not lower the music at all in that case, rather than lowering it
            // and restoring straight away — which would audibly breathe twice.
            if (_generation != generation || _phase.Kind != DictationPhaseKind.Recording) return;
        }
        try
        {
            mute.Engage();
        }
        catch (Exception ex)
        {
            Log.Warn("output mute could not engage: " + ex.GetType().Name);
            return;
        }

        bool stoppedInTheMeantime;
        // Checked again after Engage, because a Stop or Cancel that ran while Engage was in
        // progress restored a level that had not yet been lowered.
        lock (_gate) stoppedInTheMeantime = _generation != generation || _phase.Kind != DictationPhaseKind.Recording;
        if (stoppedInTheMeantime) RestoreOutputMute();
    }

    private async Task EngageOutputMuteAfterCueAsync(int generation)
    {
        await Task.Delay(MuteAfterCue).ConfigureAwait(false);
        EngageOutputMute(generation);
    }

    private void RestoreOutputMute()
    {
        try { OutputMute?.Restore(); }
        catch (Exception ex)
        {
            Log.Warn("output mute could not be restored: " + ex.GetType().Name);
        }
    }

    public event Action<DictationPhase>? PhaseChanged;

    public DictationCoordinator(
        AppSettings settings, AppPaths paths, IAudioCapture capture, IRecognitionEngine engine,
        IPasteSink paste, ITypingSink typing, IForegroundProbe foreground, ICuePlayer cues,
        IDictationFeedback feedback, ITranscriptHistory history, IRecordingKeyHook keyHook,
        Action<string> copyToClipboard)
    {
        _settings = settings;
        _paths = paths;
        _capture = capture;
        _engine = engine;
        _paste = paste;
        _typing = typing;
        _foreground = foreground;
        _cues = cues;
        _feedback = feedback;
        _history = history;
        _keyHook = keyHook;
        _copyToClipboard = copyToClipboard;

        _capture.FramesAvailable += OnFrames;
        // Carries no generation, so it stops whichever recording is current when the device goes
        // away.
        _capture.DeviceLost += () => Stop(RecordingStopReason.AudioConfigurationChanged);
    }

    public DictationPhase Phase { get { lock (_gate) return _phase; } }
    public string? LastTranscript { get { lock (_gate) return _lastTranscript; } }

    /// <summary>The tray button or global hot key was pressed.</summary>
    public void Press(DictationMode mode, bool handsFree = true)
    {
        PressOutcome outcome;
        // The decision is taken under the lock but acted on outside it. Start and Stop each
        // recheck the phase, so two presses that race produce only one start or stop.
        lock (_gate) outcome = DictationStateMachine.Press(_phase);
        switch (outcome)
        {
            case PressOutcome.Start: Start(mode, handsFree); break;
            case PressOutcome.Stop: Stop(RecordingStopReason.Manual); break;
            case PressOutcome.Busy:
                Log.Info("a press arrived while the previous dictation is being processed");
                break;
        }
    }

    public void Start(DictationMode mode, bool handsFree = true)
    {
        // Runs continuations asynchronously so that a Failed or Ended handler waiting on this task
        // calls Stop on the thread pool, not inline inside TrySetResult at the end of Start.
        var captureStarted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        RecordingSession session;
        IRecognitionEngine recordingEngine;
        AudioFramePump pump;
        int startedGeneration;
        CancellationTokenSource lifetime;

        lock (_gate)
        {
            if (_phase.Kind != DictationPhaseKind.Idle) return;

            session = new RecordingSession(
                Path.Combine(_paths.DictationTemp, "rec-" + Guid.NewGuid().ToString("N")[..8] + ".wav"),
                _capture.SampleRate,
                _settings.AutoStopSilence,
                _settings.AutoStopSilenceSeconds);
            // A fresh recording must be claimable by exactly one stop reason.
            _arbitrator.Reset();
            _session = session;
            _phase = new DictationPhase(DictationPhaseKind.Recording, mode);
            _generation++;
            startedGeneration = _generation;

            lifetime = new CancellationTokenSource();
            _recognitionLifetime = lifetime;
            // A router or session factory yields a per-clip engine, which this clip then disposes.
            // Any other engine is shared across clips and is never disposed here.
            recordingEngine = _engine is RecognitionRouter router
                ? router.CreateSession()
                : _engine is IRecognitionSessionFactory isolatedEngine
                    ? isolatedEngine.CreateSession()
                    : _engine;
            _recordingEngine = recordingEngine;
            _recognitionStarted = Task.CompletedTask;
            _preparing = false;
            if (recordingEngine is IRecordingRecognitionFailure failedLiveEngine)
            {
                // An engine that fails before capture opens waits for the capture. If Start gave
                // up instead, the cancelled task makes the handler return without stopping
                // anything.
                failedLiveEngine.Failed += () => _ = StopAfterCaptureStartedAsync(
                    captureStarted.Task,
                    startedGeneration);
            }

            if (recordingEngine is IIncrementalRecognitionSession incremental)
            {
                var incrementalLanguage = AppSettings.FoldedLanguageCode(_settings.SpokenLanguage);
                var store = LoadDictionary(incrementalLanguage);
                var prompt = VocabularyList.WhisperPrompt(
                    store.HintText(),
                    SpokenPunctuation.WhisperTerms(_settings.SpokenPunctuationEnabled, incrementalLanguage));
                if (incremental is IVocabularyHints vocabularyAware) vocabularyAware.UseHints(LoadDictionary(incrementalLanguage).Hints());
                incremental.Begin(
                    _capture.SampleRate,
                    incrementalLanguage,
                    prompt,
                    text =>
                    {
                        lock (_gate)
                        {
                            if (_generation != startedGeneration || _phase.Kind != DictationPhaseKind.Recording || !_liveText)
                                return;
                        }
                        _feedback.PreviewText(text);
                    },
                    lifetime.Token);
                _recognitionStarted = incremental.Ready;
                // The incremental engine receives audio only through this event, which is why
                // StartPreview never adds a background loop for it.
                session.CleanedFrames += incremental.Append;
            }

            if (recordingEngine is ILiveRecognitionEngine live)
            {
                live.Ended += () => _ = StopAfterCaptureStartedAsync(captureStarted.Task, startedGeneration);
                var language = AppSettings.FoldedLanguageCode(_settings.SpokenLanguage);
                // Task.Run keeps BeginAsync's synchronous part from running while _gate is held.
                _recognitionStarted = Task.Run(() => live.BeginAsync(
                    language,
                    text =>
                    {
                        lock (_gate)
                        {
                            if (_generation != startedGeneration || _phase.Kind != DictationPhaseKind.Recording || !_liveText)
                                return;
                        }
                        _feedback.PreviewText(text);
                    },
                    lifetime.Token));
            }

            // The pump's stop callback is tied to this generation, so it can never stop a later
            // recording.
            pump = new AudioFramePump(
                _capture.SampleRate,
                session.Append,
                () => Stop(RecordingStopReason.ForcedStop, startedGeneration),
                10);
            _audioPump = pump;
        }

        // Attached after the lock is released. No frames arrive before _capture.Start below, so no
        // level or silence event is missed.
        session.LevelMeasured += level => _feedback.Level(level);
        session.SilenceElapsed += () => Stop(RecordingStopReason.SilenceAfterSpeech, startedGeneration);
        session.FirstAudible += () =>
        {
            if (!_settings.Sounds) return;
            _cues.Play(CueSound.RecordStart);
            if (_settings.MuteOutputWhileListening) _ = EngageOutputMuteAfterCueAsync(startedGeneration);
        };
        try
        {
            // A live recognition engine opens the default device rather than
            // the configured one.
            var live = recordingEngine is ILiveRecognitionEngine;
            // An empty id means the default device; it is passed on as null below.
            var deviceId = live ? "" : _settings.InputDeviceId;
            lock (_gate)
            {
                // Between the preparation above and this lock, Escape may already
                // have abandoned the session and cancelled `lifetime`. Opening the
                // device then would capture audio after the user chose to stop —
                // the microphone would stay open for nothing, and a tray action
                // issued meanwhile could right away become "Start recording" again
                // with unrelated audio.
                if (_generation != startedGeneration || !ReferenceEquals(_session, session))
                {
                    captureStarted.TrySetCanceled();
                    return;
                }
                // Armed only here, after everything that can throw.
                _keyHook?.Arm();
                _capture.Start(deviceId.Length > 0 ? deviceId : null);
            }
        }
        catch (Exception ex)
        {
            // The capture never opened (device busy/gone). Tear the session down and go idle
            // rather than leaving the app stuck "recording" with nothing to stop.
            lifetime.Cancel();
            captureStarted.TrySetCanceled();
            if (recordingEngine is IIncrementalRecognitionSession)
            {
                (recordingEngine as IDisposable)?.Dispose();
            }
            Log.Error("the microphone could not start: " + ex.GetType().Name + ": " + ex.Message);
            lock (_gate)
            {
                // The pump belongs to this attempt and is completed even when a newer dictation
                // already owns the coordinator. Only the shared fields below are left alone in
                // that case.
                IgnoreAudioDrainAsync(pump.CompleteAsync());
                // A newer dictation may already have claimed the coordinator; only undo our own state.
                if (_generation != startedGeneration) return;
                _audioPump = null;
                _session = null;
                _phase = DictationPhase.Idle;
            }
            _keyHook?.Disarm();
            session.Dispose();
            TryDelete(session.WavPath);
            RestoreOutputMute();
            _feedback.Flash("dictation.flash.micError");
            PhaseChanged?.Invoke(DictationPhase.Idle);
            return;
        }

        lock (_gate)
        {
            // A Stop or Cancel may have run between opening the device and here. Then that path
            // owns the session, and nothing is announced.
            if (!ReferenceEquals(_session, session))
            {
                captureStarted.TrySetCanceled();
                return;
            }
        }
        // Elapsed time is 0, so the limit is measured from this moment.
        ArmLimit(0);
        var showsLiveText = ListeningDisplayPlan.ShowsLiveText(_settings.ListeningDisplay, handsFree);
        lock (_gate) _liveText = showsLiveText;
        Log.Info("dictation: listening (" + mode + ")" + (showsLiveText ? ", showing the words" : ""));
        _feedback.Listening(showsLiveText);
        if (showsLiveText) StartPreview(session);
        PhaseChanged?.Invoke(new DictationPhase(DictationPhaseKind.Recording, mode));
        captureStarted.TrySetResult();
        if (_settings.MuteOutputWhileListening && !_settings.Sounds)
        {
            // With cues on, the mute waits for the cue to be heard (FirstAudible
            // above). With them off it follows the microphone directly, so the
            // switch on its own still does something.
            EngageOutputMute(startedGeneration);
        }
        // If the engine's start-up fails, the recording is ended as a forced stop of this
        // generation.
        _ = ObserveRecognitionStartAsync(_recognitionStarted, startedGeneration);
    }

    private async Task StopAfterCaptureStartedAsync(Task started, int generation)
    {
        // The task is cancelled when Start abandoned the session; only a task that completed leads
        // to a stop.
        try { await started.ConfigureAwait(false); }
        catch (OperationCanceledException) { return; } // the session was superseded before capture opened.
        Stop(RecordingStopReason.ForcedStop, generation);
    }

    private async Task ObserveRecognitionStartAsync(Task started, int generation)
    {
        try
        {
            // Past the short wait the notice is shown, and the wait then goes
            // on without limit — a word-based recognizer has no limit on how
            // long a language's first use may take.
            if (await Task.WhenAny(started, Task.Delay(PreparingNotice)).ConfigureAwait(false) != started)
            {
                AnnouncePreparing(generation, true);
                await started.ConfigureAwait(false);
                AnnouncePreparing(generation, false);
            }
            // WhenAny never throws, so started is awaited again to surface its exception in the
            // fast path.
            await started.ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Any failure, including a cancelled start-up, ends this generation's recording. Stop
            // returns at once if the generation has already moved on.
            Stop(RecordingStopReason.ForcedStop, generation);
        }
    }

    /// <summary>
    /// Shows or retires the notice that the language's resources are still
    /// loading. Only the panel's state for the current recording changes.
    /// </summary>
    private void AnnouncePreparing(int generation, bool preparing)
    {
        bool showsLiveText;
        lock (_gate)
        {
            if (_generation != generation || _phase.Kind != DictationPhaseKind.Recording) return;
            _preparing = preparing;
            showsLiveText = _liveText;
        }
        if (preparing)
        {
            _feedback.Preparing(showsLiveText);
        }
        else _feedback.Listening(showsLiveText);
    }

    /// <summary>
    /// A recording that began by holding the key became hands-free — released
    /// past the limit, a long pause with the key down, or Space pressed — so
    /// the words now also appear in their window, which a recording that ends
    /// when the key is let go never shows.
    /// </summary>
    public void BecameHandsFree()
    {
        RecordingSession session;
        bool preparing;
        lock (_gate)
        {
            if (_phase.Kind != DictationPhaseKind.Recording || _liveText || _session == null ||
                !ListeningDisplayPlan.ShowsLiveText(_settings.ListeningDisplay, handsFree: true))
            {
                return;
            }
            _liveText = true;
            session = _session;
            preparing = _preparing;
        }
        Log.Info("dictation: hands-free now, showing the words");
        if (preparing) _feedback.Preparing(liveText: true);
        else _feedback.Listening(liveText: true);
        StartPreview(session);
    }

    /// <summary>
    /// Starts the background recognition of the clip — unless a word-based
    /// engine is transcribing live, or no models are installed.
    /// </summary>
    private void StartPreview(RecordingSession session)
    {
        int generation;
        if (_recordingEngine is IIncrementalRecognitionSession)
        {
            return; // fed by its CleanedFrames once it is initialized; a background loop would race that ownership.
        }

        // With a router, the per-clip engine serves as the preview engine when it implements
        // IPreviewEngine. Otherwise the platform's Preview is used.
        IPreviewEngine? preview = _engine is RecognitionRouter
            ? _recordingEngine as IPreviewEngine
            : Preview;
        if (preview == null || !preview.IsAvailable)
        {
            Log.Info("live words off: the preview model is not on this PC");
            return;
        }

        var language = AppSettings.FoldedLanguageCode(_settings.SpokenLanguage);
        var store = LoadDictionary(language);
        var prompt = VocabularyList.WhisperPrompt(store.HintText(),
            SpokenPunctuation.WhisperTerms(_settings.SpokenPunctuationEnabled, language));
        lock (_gate) generation = _generation;

        var loop = new PreviewLoop(
            session,
            preview,
            _paths.DictationTemp,
            language,
            prompt,
            text =>
            {
                // Checked again at the moment of publishing: a press may have
                // finished the clip while the pass was running.
                lock (_gate)
                    if (_generation != generation || _phase.Kind != DictationPhaseKind.Recording) return;
                _feedback.PreviewText(text);
            });
        lock (_gate)
        {
            // The generation may already have moved on between the lock above and here —
            // covering the running loop with a new clip's guard would stall that clip's preview.
            if (_generation != generation || !ReferenceEquals(_session, session) || _preview != null) return;
            _preview = loop;
        }
        loop.Start();
    }

    /// <summary>
    /// Stops whatever background recognition is running, returning the task
    /// that finishes when the words on screen are final.
    /// </summary>
    private Task StopPreview()
    {
        PreviewLoop? loop;
        lock (_gate)
        {
            loop = _preview;
            _preview = null;
            // The live words end together with the preview.
            _liveText = false;
        }
        return loop?.StopAsync() ?? Task.CompletedTask;
    }

    private void ArmLimit(double elapsed)
    {
        int generation;
        // Resolved outside the lock. Only the timer swap needs _gate.
        RecordingLimitDecision decision = RecordingLimitDecision.Resolve(_settings.MaxRecordingSeconds, elapsed);
        lock (_gate)
        {
            generation = _generation;
            _limitTimer?.Dispose();
            _limitTimer = null;
            if (decision.Kind == RecordingLimitDecisionKind.Reschedule)
            {
                _limitTimer = new System.Threading.Timer(
                    _ =>
                    {
                        bool sameSession;
                        // Stop checks the generation as well. This early check skips a pointless
                        // call from a timer that fired just as its recording ended.
                        lock (_gate) sameSession = _generation == generation;
                        if (sameSession) Stop(RecordingStopReason.MaxDurationReached, generation);
                    },
                    null, TimeSpan.FromSeconds(decision.AfterSeconds), System.Threading.Timeout.InfiniteTimeSpan);
            }
        }
        // Called after the lock is released, so stopping the device and raising PhaseChanged never
        // happen while holding _gate.
        if (decision.Kind == RecordingLimitDecisionKind.StopNow)
        {
            Stop(RecordingStopReason.MaxDurationReached, generation);
        }
    }

    private void OnFrames(short[] samples, int count)
    {
        // Read under the lock and posted outside it, so audio delivery never waits on a Stop or
        // Cancel in progress.
        AudioFramePump? pump; lock (_gate) pump = _audioPump;
        pump?.Post(samples, count);
    }

    /// <summary>
    /// With no expected generation, this stops whatever recording is current.
    /// </summary>
    public void Stop(RecordingStopReason reason) => Stop(reason, expectedGeneration: null);

    private void Stop(RecordingStopReason reason, int? expectedGeneration)
    {
        RecordingSession session;
        DictationMode mode;
        IRecognitionEngine engine;
        Task recognitionStarted;
        CancellationTokenSource recognitionLifetime;
        int generation;
        long stoppedAt;
        CancellationToken token;
        AudioFramePump? pump;
        lock (_gate)
        {
            // Only one stop claims the recording; a later one cannot
            // reclassify it.
            if (expectedGeneration.HasValue && expectedGeneration.Value != _generation) return;
            // The arbitrator lets only the first reason claim a recording. A later silence stop or
            // limit stop cannot relabel it.
            if (!DictationStateMachine.CanStop(_phase) || !_arbitrator.Claim(reason)) return;
            session = _session!;
            pump = _audioPump;
            mode = _phase.Mode;
            engine = _recordingEngine ?? _engine;
            recognitionStarted = _recognitionStarted;
            recognitionLifetime = _recognitionLifetime!;
            generation = _generation;
            stoppedAt = Stopwatch.GetTimestamp();
            _phase = new DictationPhase(DictationPhaseKind.Processing, mode);
            Log.Info("dictation: stopped (" + reason + ")");
            _limitTimer?.Dispose();
            _limitTimer = null;
            // A fresh source per clip. Cancel during Processing cancels this one, which aborts the
            // transcription.
            _processing = new CancellationTokenSource();
            token = _processing.Token;
        }

        // The background recognition is stopped before the device is, so it
        // no longer reads the clip when the recording is handed over.
        var previewStopped = StopPreview();

        try { _capture.Stop(); }
        catch (Exception ex)
        {
            // The buffers already in flight still deliver through OnFrames and are
            // appended below; a stop that fails here (a driver hiccup, a device that
            // vanished mid-stop) must not discard the words already spoken.
            Log.Warn("the microphone did not stop cleanly: " + ex.GetType().Name + ": " + ex.Message);
        }

        lock (_gate)
        {
            // Cleared only if no newer session has replaced it.
            if (ReferenceEquals(_session, session))
            {
                _session = null;
                _audioPump = null;
            }
        }
        // Completed after the device has stopped, so buffers that arrive late are still appended
        // before the clip is transcribed.
        var audioDrained = pump?.CompleteAsync() ?? Task.CompletedTask;

        bool processing;
        lock (_gate)
        {
            // Cancel may have run since the first lock. In that case no stop cue, no Processing
            // panel and no phase event are raised. ProcessAsync still runs, to clean up the file.
            processing = _generation == generation && _phase.Kind == DictationPhaseKind.Processing;
            if (processing) _keyHook?.Disarm();
        }

        if (processing)
        {
            RestoreOutputMute();
            if (_settings.Sounds)
                _cues.Play(reason == RecordingStopReason.SilenceAfterSpeech
                    ? CueSound.SilenceStop
                    : CueSound.RecordStop);
            _feedback.Processing();
            PhaseChanged?.Invoke(new DictationPhase(DictationPhaseKind.Processing, mode));
        }

        // Always started, even after a cancel, because its finally block owns disposing the
        // session and the engine and deleting the WAV file.
        _ = Task.Run(() => ProcessAsync(session, mode, reason, audioDrained, previewStopped, engine, recognitionStarted, recognitionLifetime, generation, stoppedAt, token));
    }

    /// <summary>Abandons whatever is in progress without inserting anything.</summary>
    public void Cancel()
    {
        RecordingSession? recordingSession = null;
        IRecognitionEngine? recordingEngine;
        bool wasRecording = false;
        lock (_gate)
        {
            if (_phase.Kind == DictationPhaseKind.Recording)
            {
                wasRecording = true;
                recordingSession = _session;
                _session = null;
                if (_audioPump != null)
                {
                    IgnoreAudioDrainAsync(_audioPump.CompleteAsync());
                }
                _audioPump = null;
                _limitTimer?.Dispose();
                _limitTimer = null;
                _phase = DictationPhase.Idle;
            }
            else if (_phase.Kind == DictationPhaseKind.Processing)
            {
                _processing?.Cancel();
                _phase = DictationPhase.Idle;
            }
            else return;

            // The bump turns any pending Finish, Deliver or live-text callback of the abandoned
            // clip into a no-op.
            _generation++;
            _recognitionLifetime?.Cancel();
            recordingEngine = _recordingEngine;
        }

        // Only a recording clip's engine is disposed here. A clip that is already processing has
        // its engine disposed in ProcessAsync's finally block.
        if (wasRecording && recordingEngine is IIncrementalRecognitionSession)
        {
            (recordingEngine as IDisposable)?.Dispose();
        }
        StopPreview();
        if (wasRecording)
        {
            _capture.Stop();
            _keyHook?.Disarm();
            if (recordingSession != null)
            {
                recordingSession.Dispose();
                TryDelete(recordingSession.WavPath);
            }
            RestoreOutputMute();
            if (_settings.Sounds) _cues.Play(CueSound.Cancel);
        }
        _feedback.Hide();
        PhaseChanged?.Invoke(DictationPhase.Idle);
    }

    private static async Task IgnoreAudioDrainAsync(Task drained)
    {
        try { await drained.ConfigureAwait(false); }
        catch (RecognitionFailedException ex)
        {
            Log.Warn(ex.Message);
        }
    }

    private async Task ProcessAsync(
        RecordingSession session, DictationMode mode, RecordingStopReason reason,
        Task audioDrained, Task previewStopped, IRecognitionEngine engine, Task recognitionStarted, CancellationTokenSource recognitionLifetime,
        int generation, long stoppedAt, CancellationToken token)
    {
        double duration = 0;
        try
        {
            // Bounded by the token, so Cancel does not wait for the audio to drain.
            await audioDrained.WaitAsync(token).ConfigureAwait(false);
            // The duration is read only after every frame has been appended. The finally block
            // disposes the session again, so Dispose must tolerate a second call.
            duration = session.DurationSeconds;
            session.Dispose();

            var language = AppSettings.FoldedLanguageCode(_settings.SpokenLanguage);
            var store = LoadDictionary(language);
            var spokenMarks = _settings.SpokenPunctuationEnabled;
            var prompt = VocabularyList.WhisperPrompt(store.HintText(),
                SpokenPunctuation.WhisperTerms(spokenMarks, language));
            // The preview loop must no longer be reading the clip when the final transcription
            // starts.
            await previewStopped.ConfigureAwait(false);
            // An incremental or live engine must have finished starting before TranscribeAsync is
            // called.
            await recognitionStarted.WaitAsync(token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            var whisperClock = Stopwatch.StartNew();
            var raw = await engine.TranscribeAsync(new RecognitionRequest(session.WavPath, language, prompt, duration), token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            Log.Info("dictation: " + duration.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                + " s of audio recognized in " + whisperClock.ElapsedMilliseconds + " ms, " + raw.Length + " characters (" + language + ")");
            Log.Debug("dictation text: " + raw);

            // Whitespace-only output counts as no speech. Nothing goes to history, the clipboard
            // or the target window.
            if (Graphemes.TrimWhitespace(raw).Length == 0)
            {
                Log.Info("nothing was transcribed");
                Finish("dictation.flash.noSpeech", generation);
                return;
            }

            // Dictionary replacements run before spoken punctuation, so a replacement can produce
            // words that are then turned into marks.
            var processed = store.MakeReplacer().Apply(raw);
            if (spokenMarks) processed = SpokenPunctuation.Apply(processed);
            var plan = TranscriptPostProcessPlan.Plan(mode, reason);
            string? transformNotice = null;
            if (plan.ShouldFormat || plan.ShouldTranslate)
            {
                Log.Warn("the AI finish and translation are not available yet on Windows; inserting as recognized");
                transformNotice = "windows.flash.finishNotAvailable";
                // Filler stripping by rule applies only to Japanese, and only when formatting was
                // requested.
                if (plan.ShouldFormat && language == "ja") processed = SpokenFillers.RuleStripped(processed);
            }
            // This is the last cancel check before side effects. Under the lock, a Cancel lands
            // either fully before it, so nothing is stored, or after it, so the text is kept.
            lock (_gate)
            {
                token.ThrowIfCancellationRequested();
                if (_generation != generation) throw new OperationCanceledException(token);
                _lastTranscript = processed;
            }
            try { _history.AddDictation(processed); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Error("the dictation could not be added to the history: " + ex.Message);
            }

            var deliveryClock = Stopwatch.StartNew();
            // A notice from delivery, such as copied to the clipboard, takes precedence over the
            // notice that formatting or translation is unavailable.
            var notice = Deliver(processed, generation) ?? transformNotice;
            Log.Info("dictation: delivered " + processed.Length + " characters in " + deliveryClock.ElapsedMilliseconds + " ms"
                + (notice != null ? " (" + notice + ")" : ""));
            Finish(notice, generation);
        }
        catch (OperationCanceledException)
        {
            Log.Info("processing cancelled; nothing inserted");
        }
        catch (RecognitionFailedException ex)
        {
            Log.Error(ex.Message);
            Finish(ex.FlashKey, generation);
        }
        catch (Exception ex)
        {
            Log.Error("dictation failed: " + ex.GetType().Name + ": " + ex.Message);
            Finish("dictation.flash.whisperError", generation);
        }
        finally
        {
            // Ends the engine's lifetime on every path, so a live engine cannot keep typing into
            // whatever window has the focus later.
            recognitionLifetime?.Cancel();
            session.Dispose();
            if (engine is IIncrementalRecognitionSession)
            {
                (engine as IDisposable)?.Dispose();
            }
            TryDelete(session.WavPath);
            Log.Info("dictation: stop-to-finish " + (long)Stopwatch.GetElapsedTime(stoppedAt).TotalMilliseconds + " ms");
        }
    }

    private void Finish(string? flash, int generation)
    {
        lock (_gate)
        {
            // A stale Finish must not return a newer dictation to Idle.
            if (_generation != generation) return;
            _phase = DictationPhase.Idle;
        }
        if (flash != null) _feedback.Flash(flash);
        else _feedback.Hide();
        PhaseChanged?.Invoke(DictationPhase.Idle);
    }

    /// <summary>
    /// Types or pastes the text into the foreground application, or copies it
    /// where it cannot be inserted. Returns the notice to flash, if any.
    /// </summary>
    private string? Deliver(string text, int generation)
    {
        lock (_gate) if (_generation != generation) return null;
        // With insertion off the text is neither typed nor copied, but it has already been stored
        // in history and LastTranscript.
        if (_settings.InsertMode == "off") return null;

        switch (_foreground.Current())
        {
            case InsertionTargetKind.OwnWindow:
            case InsertionTargetKind.None:
                _copyToClipboard(text);
                return "dictation.flash.copied";
            case InsertionTargetKind.Elevated:
                _copyToClipboard(text);
                return "windows.flash.elevatedTarget";
        }

        var newline = _settings.NewlineKey;
        // Gives the insertion driver a way to see that this dictation is no longer current, for
        // example after a Cancel.
        Func<bool> current = () => { lock (_gate) return _generation == generation; };
        var outcome = UsesUnicodeTyping()
            ? TextInsertionDriver.DriveTyping(text, newline, current, _typing)
            : TextInsertionDriver.DrivePaste(
                text,
                newline,
                current,
                _settings.SeparateDictationHistory,
                _paste);
        if (outcome.Kind == InsertionOutcomeKind.Failed)
        {
            Log.Error("insertion failed after " + outcome.DeliveredUtf16.ToString() + " of "
                + text.Length.ToString() + " UTF-16 units");
            // Only the part not yet inserted goes to the clipboard. For example, a failure after
            // 40 of 100 UTF-16 units copies what Untyped derives from the remaining 60.
            _copyToClipboard(TextInsertionDriver.Untyped(text, newline, outcome.DeliveredUtf16));
            return "dictation.flash.copied";
        }
        return null;
    }

    /// <summary>
    /// Reads the language's dictionary afresh for each clip — the file is small,
    /// and this way an edit takes effect with the next dictation without any
    /// separate reload protocol between the editor and the coordinator.
    /// </summary>
    private DictionaryDocument LoadDictionary(string language)
    {
        var path = _paths.DictionaryFile(language);
        try
        {
            // A missing file yields an empty dictionary. Only IOException is caught here; any
            // other failure while reading or parsing propagates.
            return File.Exists(path)
                ? DictionaryDocument.Parse(File.ReadAllText(path))
                : DictionaryDocument.Empty;
        }
        catch (IOException ex)
        {
            Log.Warn("the dictionary could not be read: " + ex.Message);
            return DictionaryDocument.Empty;
        }
    }

    private static void TryDelete(string path)
    {
        // Only I/O and access errors are swallowed. Deleting a path that does not exist raises
        // neither error.
        try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
