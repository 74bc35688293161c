using Ralnovia.Core.Audio;
using Ralnovia.Core.Dictation;
using Ralnovia.Core.Recognition;
using Ralnovia.Core.Seams;

namespace Ralnovia.Tests;

public class RecordingRulesTests
{
    private const int Rate = 16000;

    /// <summary>100 ms of a 1 kHz tone at the given amplitude.</summary>
    private static short[] Tone(double amplitude, int samples = Rate / 10) =>
        Enumerable.Range(0, samples).Select(i => (short)Math.Round(amplitude * Math.Sin(2 * Math.PI * 1000 * i / Rate))).ToArray();

    [Fact]
    public void SilenceStopsARecordingOnlyAfterSpeechAndOnce()
    {
        var detector = new SilenceDetector(Rate);
        var room = Tone(20);
        var voice = Tone(8000);
        // Counts how many of the buffers made Consume report a stop.
        int Stops(short[] buffer, int buffers) => Enumerable.Range(0, buffers).Count(_ => detector.Consume(buffer, buffer.Length));

        // Judging by the cases below, the second argument is seconds of silence: 0.8 s after
        // speech does not stop, but a longer silence does.
        detector.Configure(true, 1);
        Assert.Equal(0, Stops(room, 300));                    // half a minute of room noise before anyone speaks
        // 200 ms of loud tone is too short to count as speech.
        Assert.Equal(0, Stops(voice, 2) + Stops(room, 30));   // a click too short to be speech
        Assert.Equal(0, Stops(voice, 10) + Stops(room, 8));   // speech, then less silence than asked for
        // The total is 1 across all three runs. The silence begun above completes early in the 100
        // buffers, and the later speech and silence do not stop it again.
        Assert.Equal(1, Stops(room, 100) + Stops(voice, 10) + Stops(room, 30));
        detector.Configure(false, 1);
        // With the first argument false, even 1 s of speech and 3 s of silence never stop.
        Assert.Equal(0, Stops(voice, 10) + Stops(room, 30));

        // A faint amplitude-20 tone counts as audible. Only 100 ms of exact zeros does not.
        Assert.True(SilenceDetector.IsCaptureAudible(room, room.Length, Rate));
        Assert.False(SilenceDetector.IsCaptureAudible(new short[Rate / 10], Rate / 10, Rate));
    }

    [Fact]
    public void TheFirstStopReasonHoldsAndDecidesThePostProcessing()
    {
        var arbitrator = new RecordingStopArbitrator();
        Assert.True(arbitrator.Claim(RecordingStopReason.SilenceAfterSpeech));
        // The first claim wins; later reasons are refused until Reset.
        Assert.False(arbitrator.Claim(RecordingStopReason.ForcedStop));
        Assert.Equal(RecordingStopReason.SilenceAfterSpeech, arbitrator.Chosen);
        arbitrator.Reset();
        Assert.True(arbitrator.Claim(RecordingStopReason.ForcedStop));

        // Translate after a finished phrase turns on the first two steps; Fast turns on none.
        Assert.Equal(new TranscriptPostProcessPlan(true, true, false), TranscriptPostProcessPlan.Plan(DictationMode.Translate, RecordingStopReason.SilenceAfterSpeech));
        Assert.Equal(new TranscriptPostProcessPlan(false, false, false), TranscriptPostProcessPlan.Plan(DictationMode.Fast, RecordingStopReason.SilenceAfterSpeech));
        // A key stop is a finished phrase too, and so is one cut at the hard limit while speaking.
        Assert.Equal(TranscriptPostProcessPlan.Plan(DictationMode.Format, RecordingStopReason.SilenceAfterSpeech), TranscriptPostProcessPlan.Plan(DictationMode.Format, RecordingStopReason.Manual));
        Assert.Equal(TranscriptPostProcessPlan.Plan(DictationMode.Format, RecordingStopReason.SilenceAfterSpeech), TranscriptPostProcessPlan.Plan(DictationMode.Format, RecordingStopReason.MaxDurationReached));
        // A forced stop in Format mode sets only the third flag.
        Assert.Equal(new TranscriptPostProcessPlan(false, false, true), TranscriptPostProcessPlan.Plan(DictationMode.Format, RecordingStopReason.ForcedStop));
        Assert.Equal(new TranscriptPostProcessPlan(false, false, false), TranscriptPostProcessPlan.Plan(DictationMode.Fast, RecordingStopReason.ForcedStop));

        // A limit of 0 disables the hard stop whatever the elapsed time. Otherwise the remainder
        // is rescheduled: 60 − 45 = 15, and 60 − 60 means stop now.
        Assert.Equal(new RecordingLimitDecision(RecordingLimitDecisionKind.HardStopDisabled, 0), RecordingLimitDecision.Resolve(0, 500));
        Assert.Equal(new RecordingLimitDecision(RecordingLimitDecisionKind.Reschedule, 15), RecordingLimitDecision.Resolve(60, 45));
        Assert.Equal(new RecordingLimitDecision(RecordingLimitDecisionKind.StopNow, 0), RecordingLimitDecision.Resolve(60, 60));
    }

    [Fact]
    public async Task ThePumpDeliversCopiesInOrderAndFailsTheRecordingWhenItFallsBehind()
    {
        var received = new List<short>();
        var pump = new AudioFramePump(10, (frame, count) => received.AddRange(frame[..count]), () => { }, 100);
        var buffer = new short[] { 1, 2 };
        Assert.True(pump.Post(buffer, 2));
        // Changing the buffer after Post must not reach the consumer. Post copied it, so 1, 2
        // arrives intact before 3.
        buffer[0] = 3;
        Assert.True(pump.Post(buffer, 1));
        await pump.CompleteAsync();
        Assert.Equal(new short[] { 1, 2, 3 }, received);
        // Once completed, the pump refuses further frames.
        Assert.False(pump.Post(buffer, 2));

        var consumer = new SemaphoreSlim(0);
        var faulted = new TaskCompletionSource();
        // Rate 10 with a 1 s cap allows 10 queued samples. The consumer blocks on the semaphore,
        // so nothing drains.
        var behind = new AudioFramePump(10, (_, _) => consumer.Wait(), () => faulted.TrySetResult(), 1);
        Assert.True(behind.Post(new short[6], 6));
        Assert.False(behind.Post(new short[6], 6));            // 12 samples queued: more than the second it may hold
        await faulted.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // This frees the blocked consumer so CompleteAsync can return. It still throws, because
        // the overflow already failed the recording.
        consumer.Release(2);
        await Assert.ThrowsAsync<RecognitionFailedException>(behind.CompleteAsync);

        // A consumer that throws surfaces at completion as RecognitionFailedException.
        var broken = new AudioFramePump(10, (_, _) => throw new IOException(), () => { }, 1);
        broken.Post(new short[1], 1);
        await Assert.ThrowsAsync<RecognitionFailedException>(broken.CompleteAsync);
    }

    [Fact]
    public void CleanupTakesOutTheOffsetKeepsTheVoiceAndCarriesAcrossBuffers()
    {
        var offset = Enumerable.Repeat((short)3000, Rate / 10).ToArray();
        new DictationInputCleanup(Rate).Process(offset, offset.Length);
        // A constant 3000 offset is gone from the very first sample, within ±1.
        Assert.All(offset, sample => Assert.InRange(sample, (short)-1, (short)1));   // primed: no click at the start either

        var whole = Tone(8000);
        // Range slicing copies, so first and second keep the raw tone after whole is processed.
        var (first, second) = (whole[..800], whole[800..]);
        new DictationInputCleanup(Rate).Process(whole, whole.Length);
        // After the first 800 samples (50 ms), the 8000-amplitude tone keeps its peak.
        Assert.InRange(whole[800..].Max(), (short)7700, (short)8100);
        var split = new DictationInputCleanup(Rate);
        split.Process(first, first.Length);
        split.Process(second, second.Length);
        // Two halves through one instance equal one pass, so filter state carries across buffers.
        Assert.Equal(whole, first.Concat(second));
    }

    [Fact]
    public void WhisperIsAskedForAWindowPadAndDeadlineThatFitTheRecording()
    {
        // At 1.5 s the arguments gain an -ac value and a VAD speech pad. At 40 s neither appears,
        // and an empty prompt drops --prompt.
        Assert.Equal(
            new[] { "-m", "m.bin", "-f", "a.wav", "-l", "ja", "-otxt", "-of", "out", "-np", "-ac", "448", "--prompt", "Ralnovia",
                    "--vad", "--vad-model", "vad.bin", "--vad-speech-pad-ms", "300" },
            WhisperInvocation.Arguments("m.bin", "a.wav", "ja", "out", "Ralnovia", "vad.bin", 1.5));
        Assert.Equal(
            new[] { "-m", "m.bin", "-f", "a.wav", "-l", "en", "-otxt", "-of", "out", "-np", "--vad", "--vad-model", "vad.bin" },
            WhisperInvocation.Arguments("m.bin", "a.wav", "en", "out", "", "vad.bin", 40));
        // Without a VAD model path, no VAD flags are passed at all.
        Assert.DoesNotContain("--vad", WhisperInvocation.Arguments("m.bin", "a.wav", "en", "out", "", null, 1.5));

        Assert.Equal(704, WhisperInvocation.AudioContext(10));     // 13 s of frames, rounded up to 64
        Assert.Equal(1500, WhisperInvocation.AudioContext(26.9));  // never more than the model's window
        // A zero-length recording yields no audio context value.
        Assert.Null(WhisperInvocation.AudioContext(0));
        // A known length of 10 s gets a 240 s deadline; an unknown one gets 600 s.
        Assert.Equal(TimeSpan.FromSeconds(240), WhisperInvocation.Deadline(10));
        Assert.Equal(TimeSpan.FromSeconds(600), WhisperInvocation.Deadline(null));
    }

    [Fact]
    public void WhisperTimingsAddUpTheDecodingStages()
    {
        var timings = WhisperTimings.Parse("""
            whisper_print_timings:     load time =   120.50 ms
            whisper_print_timings:      mel time =     8.00 ms
            whisper_print_timings:   sample time =    10.00 ms /    40 runs (     0.25 ms per run)
            whisper_print_timings:   encode time =   900.00 ms /     1 runs (   900.00 ms per run)
            whisper_print_timings:   decode time =     5.00 ms /     2 runs (     2.50 ms per run)
            whisper_print_timings:   batchd time =    60.00 ms /    38 runs (     1.58 ms per run)
            whisper_print_timings:    total time =  1200.25 ms
            """);
        // 75 = sample 10 + decode 5 + batchd 60. Mel time is not part of it.
        Assert.Equal(new WhisperTimings(120.5, 900, 75, 1200.25), timings);
        // Output with no timing lines gives NaN, not zero.
        Assert.True(double.IsNaN(WhisperTimings.Parse("error: failed to open 'a.wav'").TotalMilliseconds));
    }

    [Fact]
    public void OnlineResultsWithoutWordPositionsFallBackToTheirText()
    {
        // Text alone becomes one word with NaN start and end.
        Assert.Equal(new SpeechWord("今日は", double.NaN, double.NaN), Assert.Single(OnlineSpeechResults.Words("""{"text":"今日は"}""")));
        // An empty result list with blank text yields no words.
        Assert.Empty(OnlineSpeechResults.Words("""{"result":[],"text":" "}"""));
        // The final "text" field is not read as partial text.
        Assert.Equal("", OnlineSpeechResults.PartialText("""{"text":"今日は"}"""));
        // A blank word inside "result" is rejected.
        Assert.Throws<InvalidOperationException>(() => OnlineSpeechResults.Words("""{"result":[{"word":" ","start":0,"end":1}]}"""));
    }

    [Fact]
    public void ACharacterLoopIsCollapsedAndCutWhereItStillOverrunsTheAudio()
    {
        const string said = "あいうえおかきくけこさしすせそたちつてと";
        var stuck = said + string.Concat(Enumerable.Repeat("それで", 4));
        // Four repeats collapse to one. Given 0.5 of audio, the remaining copy still overruns and
        // is cut too.
        Assert.Equal(said + "それで", RepetitionLoop.Guarded(stuck, null));
        Assert.Equal(said, RepetitionLoop.Guarded(stuck, 0.5));
    }
}
