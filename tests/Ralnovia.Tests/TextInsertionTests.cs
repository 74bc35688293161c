/*
 * Drives TextInsertionDriver's paste and typing paths against Keys, a fake sink that logs each
 * step as a short string. Tests compare the logged steps and the InsertionOutcome, whose count is
 * UTF-16 units delivered, and pass that count to Untyped to get back the text not yet inserted.
 * Keys.Accepts lets a test refuse one step, and the callback given to the driver stops it by
 * returning false.
 */
using Ralnovia.Core.Dictation;
using Ralnovia.Core.Seams;

namespace Ralnovia.Tests;

public class TextInsertionTests
{
    /// <summary>The clipboard and keystrokes, recorded as steps: "W:text" a clipboard write, "V" the
    /// paste key, "R"/"SR" Return or Shift+Return, "U:chunk" a typed chunk, "B:text" the snapshot put back.</summary>
    private sealed class Keys : IPasteSink, ITypingSink
    {
        public List<string> Steps { get; } = [];
        /// <summary>
        /// Holds the starting clipboard; RestoreSnapshot writes the snapshot back here, which is
        /// where B:before comes from.
        /// </summary>
        public string Clipboard = "before";
        /// <summary>
        /// Goes up on each accepted write. A test can bump it to fake a user copy, which the driver
        /// sees through ChangeCount.
        /// </summary>
        public long Changes;
        /// <summary>
        /// Asked before each step; false refuses it. PostReturn always asks with "R", even for
        /// Shift+Return.
        /// </summary>
        public Func<string, bool> Accepts = _ => true;
        public Action AfterPaste = () => { };

        public object? SnapshotClipboard() => Clipboard;
        public void ClipboardTurn(Action turn) => turn();
        public bool WriteClipboard(string text)
        {
            if (!Accepts("W:" + text)) return false;
            Steps.Add("W:" + text);
            Clipboard = text;
            Changes++;
            return true;
        }
        public long ChangeCount() => Changes;
        public void RestoreSnapshot(object? snapshot) { Steps.Add("B:" + snapshot); Clipboard = (string)snapshot!; }
        public bool PostPaste() { Steps.Add("V"); AfterPaste(); return Accepts("V"); }
        public bool PostReturn(bool shift) { Steps.Add(shift ? "SR" : "R"); return Accepts("R"); }
        public void Settle() { }
        /// <summary>
        /// A refused chunk or write is never logged, but a refused paste or Return is logged before
        /// it fails.
        /// </summary>
        public bool PostUnicode(string chunk) => Accepts("U:" + chunk) && Add("U:" + chunk);
        public void Pause() { }
        private bool Add(string step) { Steps.Add(step); return true; }
    }

    [Fact]
    public void PastingLineByLinePutsTheClipboardBack()
    {
        var keys = new Keys();
        // The count is 7 because the CRLF counts as one unit: "one" (3) plus the newline (1) plus
        // "two" (3).
        var outcome = TextInsertionDriver.DrivePaste("one\r\ntwo", NewlineKey.ShiftReturn, () => true, true, keys);
        Assert.Equal(new InsertionOutcome(InsertionOutcomeKind.Completed, 7), outcome);
        // With put-back on, the snapshot returns after the last line and the whole transcript is
        // never written.
        Assert.Equal(["W:one", "V", "SR", "W:two", "V", "B:before"], keys.Steps);
        Assert.Equal("before", keys.Clipboard);
    }

    [Fact]
    public void TypingSendsChunksWithoutSplittingASurrogatePair()
    {
        var keys = new Keys();
        // The text is 19 + 2 (surrogate pair) + 1 = 22 units, and "\n" and "c" bring it to 24. The
        // first chunk ends before the pair rather than splitting it.
        var line = new string('a', 19) + "😀" + "b";
        var outcome = TextInsertionDriver.DriveTyping(line + "\nc", NewlineKey.Return, () => true, keys);
        Assert.Equal(new InsertionOutcome(InsertionOutcomeKind.Completed, 24), outcome);
        Assert.Equal(["U:" + new string('a', 19), "U:😀b", "R", "U:c"], keys.Steps);
    }

    [Theory]
    [InlineData(NewlineKey.Return, "a\n\nb", "W:a V R R W:b V W:a\n\nb")]   // an empty line pastes nothing
    [InlineData(NewlineKey.Unicode, "a\r\nb", "W:a\r\nb V")]                 // newlines ride as text
    [InlineData(NewlineKey.Return, "a", "W:a V")]                            // one paste is already whole
    public void WithoutPutBackTheWholeTranscriptStaysOnTheClipboard(NewlineKey key, string text, string steps)
    {
        var keys = new Keys();
        // Without put-back, a multi-line paste ends by writing the whole transcript once more.
        // Unicode newlines or a single line need no extra write.
        var outcome = TextInsertionDriver.DrivePaste(text, key, () => true, false, keys);
        Assert.Equal(InsertionOutcomeKind.Completed, outcome.Kind);
        Assert.Equal(steps.Split(' '), keys.Steps);
    }

    [Fact]
    public void AClipboardChangedMeanwhileIsLeftAlone()
    {
        var keys = new Keys();
        // The fake user copy after a paste raises the change count, so the driver neither restores
        // its snapshot nor writes the transcript over the user's copy.
        keys.AfterPaste = () => { keys.Clipboard = "user copy"; keys.Changes++; };
        TextInsertionDriver.DrivePaste("a\nb", NewlineKey.Return, () => true, true, keys);
        Assert.Equal("user copy", keys.Clipboard);
        TextInsertionDriver.DrivePaste("a\nb", NewlineKey.Return, () => true, false, keys);
        Assert.Equal("user copy", keys.Clipboard);
        Assert.DoesNotContain(keys.Steps, step => step.StartsWith("B:") || step == "W:a\nb");
    }

    [Theory]
    [InlineData("W:b", InsertionOutcomeKind.Failed, 2, "b\nc", "W:a V R B:before")]
    [InlineData("R", InsertionOutcomeKind.Failed, 1, "\nb\nc", "W:a V R B:before")]
    [InlineData("V", InsertionOutcomeKind.Failed, 0, "a\nb\nc", "W:a V B:before")]
    [InlineData("stop", InsertionOutcomeKind.Stopped, 3, "\nc", "W:a V R W:b V B:before")]
    public void PasteStopsOrFailsBetweenSteps(string refused, InsertionOutcomeKind kind, int delivered,
        string untyped, string steps)
    {
        var keys = new Keys();
        // A refused write fails before its V; a refused paste or Return fails after being logged.
        // In every case the snapshot is still put back.
        keys.Accepts = step => step != refused;
        var outcome = TextInsertionDriver.DrivePaste("a\nb\nc", NewlineKey.Return,
            () => refused != "stop" || !keys.Steps.Contains("R"), true, keys);
        Assert.Equal(new InsertionOutcome(kind, delivered), outcome);
        // Untyped turns the delivered count back into the remaining text, for example 2 delivered
        // leaves "b\nc".
        Assert.Equal(untyped, TextInsertionDriver.Untyped("a\nb\nc", NewlineKey.Return, outcome.DeliveredUtf16));
        Assert.Equal(steps.Split(' '), keys.Steps);
    }

    [Theory]
    [InlineData("U:b", InsertionOutcomeKind.Failed, 2)]
    [InlineData("R", InsertionOutcomeKind.Failed, 1)]
    [InlineData("stop", InsertionOutcomeKind.Stopped, 2)]
    public void TypingStopsOrFailsBetweenChunks(string refused, InsertionOutcomeKind kind, int delivered)
    {
        var keys = new Keys();
        keys.Accepts = step => step != refused;
        // Refusing "R" also refuses Shift+Return, because PostReturn asks with "R". Stop ends
        // after a and SR, giving 2.
        var outcome = TextInsertionDriver.DriveTyping("a\nb", NewlineKey.ShiftReturn,
            () => refused != "stop" || !keys.Steps.Contains("SR"), keys);
        Assert.Equal(new InsertionOutcome(kind, delivered), outcome);
    }
}
