using System.Collections.Concurrent;
using Ralnovia.Core;
using Ralnovia.Core.Dictation;
using Ralnovia.Core.Keys;
using Ralnovia.Core.Seams;
using Ralnovia.Core.Settings;

namespace Ralnovia.Tests;

public class GestureTests
{
    /// <summary>The operating system around the coordinator: a microphone that delivers
    /// nothing, a recognizer that counts the takes it is handed, no window to paste into.</summary>
    private sealed class Desk : IAudioCapture, IRecognitionEngine, IPasteSink, ITypingSink, IForegroundProbe,
        ICuePlayer, IDictationFeedback, ITranscriptHistory, IRecordingKeyHook
    {
        public readonly ConcurrentQueue<RecognitionRequest> Takes = new();
        public event Action<short[], int>? FramesAvailable { add { } remove { } }
        public event Action? DeviceLost { add { } remove { } }
        public int SampleRate => 16000;
        public void Start(string deviceId) { }
        public void Stop() { }
        public void Dispose() { }
        public Task<string> TranscribeAsync(RecognitionRequest request, CancellationToken cancellation)
        {
            Takes.Enqueue(request);
            return Task.FromResult("");
        }
        public object? SnapshotClipboard() => null;
        public void ClipboardTurn(Action turn) => turn();
        public bool WriteClipboard(string text) => true;
        public long ChangeCount() => 0;
        public void RestoreSnapshot(object? snapshot) { }
        public bool PostPaste() => true;
        public bool PostReturn(bool shift) => true;
        public void Settle() { }
        public bool PostUnicode(string chunk) => true;
        public void Pause() { }
        public InsertionTargetKind Current() => InsertionTargetKind.None;
        public void Play(CueSound cue) { }
        public void Listening(bool liveText) { }
        public void PreviewText(string text) { }
        public void Level(double level) { }
        public void Processing() { }
        public void Hide() { }
        public void Flash(string key) { }
        public void AddDictation(string text) { }
        public void Arm() { }
        public void Disarm() { }
    }

    private static KeyEvent Edge(double time, bool down, ModifierKey key = ModifierKey.RightCtrl) =>
        new(KeyEventKind.ModifierEdge, time, Modifier: key, IsDown: down);

    private static void WaitFor(DictationCoordinator coordinator, DictationPhaseKind phase) =>
        Assert.True(SpinWait.SpinUntil(() => coordinator.Phase.Kind == phase, TimeSpan.FromSeconds(5)),
            $"still {coordinator.Phase.Kind}, not {phase}");

    [Fact]
    public void DictateWithASingleKeyGesture()
    {
        var root = Path.Combine(Path.GetTempPath(), "ralnovia-gesture-" + Guid.NewGuid().ToString("N"));
        var store = new SettingsStore(Path.Combine(root, "settings.json"));
        var settings = new AppSettings(store);
        // Right Ctrl carries the hold slot and the hands-free slot at once.
        store.Write("voice_key_hold", "right_ctrl", "none");
        store.Write("voice_key_handsfree", "right_ctrl", AppSettings.DefaultHandsfree);
        var desk = new Desk();
        var coordinator = new DictationCoordinator(settings, new AppPaths(root, root), desk, desk, desk, desk,
            desk, desk, desk, desk, desk, _ => { });
        var keys = new VoiceKeyController(coordinator, settings);
        var recognizer = new GestureRecognizer();
        using var pump = new KeyEventPump(recognizer, _ => { }, keys.Handle);
        coordinator.PhaseChanged += phase => pump.SetRecording(phase.Kind == DictationPhaseKind.Recording);
        recognizer.SetBindings(KeyBindingPlan.Resolve(settings).Bindings
            .Where(binding => binding.Single != null)
            .Select(binding => new GestureBinding(binding.Single!.Value, binding.Press, binding.Slot)).ToList());
        pump.Start();
        try
        {
            // A double tap starts hands-free recording; a single tap stops it and hands the take on.
            var t = KeyEventPump.DefaultClock();
            pump.Post(Edge(t, true));
            pump.Post(Edge(t + 0.05, false));
            pump.Post(Edge(t + 0.15, true));
            pump.Post(Edge(t + 0.2, false));
            WaitFor(coordinator, DictationPhaseKind.Recording);
            t = KeyEventPump.DefaultClock();
            pump.Post(Edge(t, true));
            pump.Post(Edge(t + 0.05, false));
            WaitFor(coordinator, DictationPhaseKind.Idle);
            Assert.Single(desk.Takes);

            // Held alone, the key records until it is let go.
            pump.Post(Edge(KeyEventPump.DefaultClock(), true));
            WaitFor(coordinator, DictationPhaseKind.Recording);
            pump.Post(Edge(KeyEventPump.DefaultClock(), false));
            WaitFor(coordinator, DictationPhaseKind.Idle);
            Assert.Equal(2, desk.Takes.Count);

            // A shortcut typed during the hold drops the take.
            pump.Post(Edge(KeyEventPump.DefaultClock(), true));
            WaitFor(coordinator, DictationPhaseKind.Recording);
            pump.Post(new KeyEvent(KeyEventKind.OtherKeyDown, KeyEventPump.DefaultClock()));
            WaitFor(coordinator, DictationPhaseKind.Idle);
            pump.Post(Edge(KeyEventPump.DefaultClock(), false));
            Thread.Sleep(100);
            Assert.Equal(DictationPhaseKind.Idle, coordinator.Phase.Kind);
            Assert.Equal(2, desk.Takes.Count);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    private static readonly GestureBinding[] Bindings =
    [
        new(SingleKey.Control, RecordPress.Hold, RecordSlot.VoiceHold),
        new(SingleKey.RightCtrl, RecordPress.Toggle, RecordSlot.VoiceHandsfree),
        new(SingleKey.Shift, RecordPress.Toggle, RecordSlot.VoicePlain),
    ];

    /// <summary>Plays a script of "time input" steps: LC/RC/LS/RS/LA with + or -, K (another
    /// key), P (pointer), T (tick); returns the actions settled, in order.</summary>
    private static string Play(string script, bool recording = false)
    {
        var recognizer = new GestureRecognizer { IsRecording = recording };
        recognizer.SetBindings(Bindings);
        var actions = new List<GestureAction>();
        foreach (var step in script.Split(','))
        {
            var parts = step.Trim().Split(' ');
            var time = double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture);
            switch (parts[1])
            {
                case "K": recognizer.OtherKeyDown(time, actions); break;
                case "P": recognizer.PointerEvent(time, actions); break;
                case "T": recognizer.Tick(time, actions); break;
                default:
                    var key = parts[1][..2] switch
                    {
                        "LC" => ModifierKey.LeftCtrl, "RC" => ModifierKey.RightCtrl, "LS" => ModifierKey.LeftShift,
                        "RS" => ModifierKey.RightShift, _ => ModifierKey.LeftAlt,
                    };
                    recognizer.ModifierEdge(key, parts[1][2] == '+', time, actions);
                    break;
            }
        }
        return string.Join("; ", actions.Select(action => $"{action.Kind} {action.Slot}"));
    }

    [Theory]
    // Side-pinned right_ctrl ignores the left side; neutral shift answers to both sides.
    [InlineData("0 RC+, .05 RC-, .15 RC+, .2 RC-", "DoublePress VoiceHandsfree")]
    [InlineData("0 LC+, .05 LC-, .15 LC+, .2 LC-", "")]
    [InlineData("0 LS+, .05 LS-, .15 LS+, .2 LS-", "DoublePress VoicePlain")]
    [InlineData("0 RS+, .05 RS-, .15 RS+, .2 RS-", "DoublePress VoicePlain")]
    // Two taps only count close together, alone, short, and on one key: the second press
    // within 0.5 s of the first, each press shorter than 0.3 s.
    [InlineData("0 RC+, .25 RC-, .45 RC+, .5 RC-", "DoublePress VoiceHandsfree")]
    [InlineData("0 RC+, .05 RC-, .55 RC+, .6 RC-", "")]
    [InlineData("0 RS+, .05 RS-, .1 P, .15 RS+, .2 RS-", "")]
    [InlineData("0 RS+, .05 LA+, .06 LA-, .1 RS-, .15 RS+, .2 RS-", "")]
    [InlineData("0 RS+, .4 RS-, .5 RS+, .55 RS-", "")]
    [InlineData("0 LS+, .05 LS-, .15 RS+, .2 RS-", "")]
    [InlineData("0 LA+, .05 RC+, .1 RC-, .15 RC+, .2 RC-, .3 LA-", "")]
    // Holding alone past the threshold: the tick or the release settles it; auto-repeat is no new press.
    [InlineData("0 RC+, .29 T, .3 T, .9 RC-", "HoldBegan VoiceHold; HoldEnded VoiceHold")]
    [InlineData("0 LC+, .35 LC-", "HoldBegan VoiceHold; HoldEnded VoiceHold")]
    [InlineData("0 LC+, .1 LC+, .2 LC+, .4 LC-", "HoldBegan VoiceHold; HoldEnded VoiceHold")]
    // A tap then a hold on the shared key is a hold; a double tap ending in a hold too.
    [InlineData("0 RC+, .05 RC-, .15 RC+, .6 RC-", "HoldBegan VoiceHold; HoldEnded VoiceHold")]
    // Another key or the pointer during a hold interrupts it; before the threshold it was a shortcut.
    [InlineData("0 LC+, .4 K, .5 LC-", "HoldBegan VoiceHold; HoldInterrupted VoiceHold")]
    [InlineData("0 LC+, .1 K, .6 T, .7 LC-", "")]
    [InlineData("0 LC+, .1 LS+, .2 LS-, .6 T, .7 LC-", "")]
    [InlineData("0 LA+, .1 LC+, .6 T, .7 LC-", "")]
    // Another modifier during a hold interrupts it too.
    [InlineData("0 LC+, .4 LS+, .45 LS-, .5 LC-", "HoldBegan VoiceHold; HoldInterrupted VoiceHold")]
    public void RecognizerRules(string script, string expected) => Assert.Equal(expected, Play(script));

    [Fact]
    public void WhileRecordingOneTapStopsAndNeverStarts()
    {
        Assert.Equal("Stop VoicePlain", Play("0 LS+, .05 LS-", recording: true));
        Assert.Equal("Stop VoiceHandsfree", Play("0 RC+, .05 RC-", recording: true));
        Assert.Equal("", Play("0 LS+, .05 LS-"));
        Assert.Equal("", Play("0 LC+, .05 LC-", recording: true));
    }

    [Fact]
    public void DeadlinesAndNewBindings()
    {
        var recognizer = new GestureRecognizer();
        var actions = new List<GestureAction>();
        recognizer.SetBindings(Bindings);
        Assert.Null(recognizer.NextDeadline);
        recognizer.ModifierEdge(ModifierKey.RightCtrl, true, 10, actions);
        Assert.Equal(10 + GestureRecognizer.HoldThreshold, recognizer.NextDeadline);
        recognizer.OtherKeyDown(10.1, actions);
        Assert.Null(recognizer.NextDeadline);
        recognizer.ModifierEdge(ModifierKey.RightCtrl, false, 10.2, actions);
        // A toggle-only key waits on no time.
        recognizer.ModifierEdge(ModifierKey.LeftShift, true, 11, actions);
        Assert.Null(recognizer.NextDeadline);
        recognizer.ModifierEdge(ModifierKey.LeftShift, false, 11.05, actions);

        // A first tap under the old bindings is not completed under new ones.
        recognizer.SetBindings(Bindings.ToList());
        recognizer.ModifierEdge(ModifierKey.LeftShift, true, 11.15, actions);
        recognizer.ModifierEdge(ModifierKey.LeftShift, false, 11.2, actions);
        Assert.Empty(actions);

        // A hold begun before the keys are suspended still ends with its release.
        recognizer.ModifierEdge(ModifierKey.LeftCtrl, true, 20, actions);
        recognizer.Tick(20.3, actions);
        Assert.Null(recognizer.NextDeadline);
        var suspend = new Thread(() => recognizer.SetBindings(Array.Empty<GestureBinding>()));
        suspend.Start();
        suspend.Join();
        recognizer.ModifierEdge(ModifierKey.LeftCtrl, false, 21, actions);
        Assert.Equal(new[] { GestureActionKind.HoldBegan, GestureActionKind.HoldEnded }, actions.Select(a => a.Kind));
        recognizer.ModifierEdge(ModifierKey.LeftCtrl, true, 22, actions);
        Assert.Null(recognizer.NextDeadline);
    }
}
