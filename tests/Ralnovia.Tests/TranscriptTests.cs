/*
 * Checks the text pipeline from raw recognizer output to the inserted transcript.
 * TranscriptCleanup removes markers, wrapping quotes, thanks-for-watching lines and repetition
 * loops. A dictionary parsed from tab-separated lines applies corrections, SpokenPunctuation turns
 * dictated mark names into marks, and SpokenFillers drops fillers. The first test chains the
 * stages in that order, and the rest pin each stage with input and output pairs.
 */
using Ralnovia.Core.Recognition;
using Ralnovia.Core.Text;

namespace Ralnovia.Tests;

public class TranscriptTests
{
    /// <summary>
    /// Each line is target, tab, source, with an optional third column where 0 disables the entry.
    /// </summary>
    private static Replacer Dictionary(string tsv) => DictionaryDocument.Parse(tsv).MakeReplacer();

    // The order the recognizer and DictationCoordinator apply them in: engine clean-up, the
    // dictionary's corrections, spoken marks, and fillers for a formatted Japanese dictation.
    [Fact]
    public void ARawTranscriptComesOutCleanedCorrectedAndPunctuated()
    {
        // Traced: [BLANK_AUDIO], the blank lines and the spaces go, and えーっと、 is stripped as a
        // filler. ラルノビア matches the hiragana entry through kana folding, and ハテナマーク becomes ？.
        var raw = "[BLANK_AUDIO]\n えーっと、ラルノビアの \n設定はどこですかハテナマーク\n";
        var cleaned = TranscriptCleanup.Process(raw, durationSeconds: 4);
        // The dictionary starts with a BOM and a # line and uses CRLF, and parsing copes with all
        // three.
        var corrected = Dictionary("\uFEFF# mine\r\nRalnovia\tらるのびあ\r\n").Apply(cleaned);
        var marked = SpokenPunctuation.Apply(corrected);
        Assert.Equal("Ralnoviaの設定はどこですか？", SpokenFillers.RuleStripped(marked));
    }

    /// <summary>
    /// Line breaks join Latin words with a space and Japanese ones with none. A leading fragment
    /// like _AUDIO] goes. 「」 wrapping the whole text is removed, but inner pairs stay.
    /// Thanks-for-watching phrases vanish only when they are the whole text.
    /// </summary>
    [Theory]
    [InlineData("hello\nworld", "hello world")]
    [InlineData("こんにちは\nworld", "こんにちはworld")]
    [InlineData("[MUSIC] (音楽)", "")]
    [InlineData("_AUDIO] then it started", "then it started")]
    [InlineData("「本日は晴天なり」。", "本日は晴天なり。")]
    [InlineData("「一つ」と「二つ」", "「一つ」と「二つ」")]
    [InlineData("ご視聴ありがとうございました。", "")]
    [InlineData(" Thank you for watching! ", "")]
    [InlineData("最後までご視聴いただきありがとうございます", "")]
    [InlineData("ご視聴ありがとうございましたと言った", "ご視聴ありがとうございましたと言った")]
    public void CleanupDropsMarkersQuotesAndSilenceArtifacts(string raw, string expected) =>
        Assert.Equal(expected, TranscriptCleanup.Process(raw, null));

    [Fact]
    public void CleanupCollapsesALoopAndPreviewDropsArtifactLines()
    {
        var loop = string.Concat(Enumerable.Repeat("ありがとう。", 12));
        // Thirteen copies in a one-second clip collapse to a single one.
        Assert.Equal("ありがとう。", TranscriptCleanup.Process("ありがとう。" + loop, 1));
        // Preview drops an artifact line from the middle and joins its Japanese neighbours with no
        // space.
        Assert.Equal("こんにちは元気", TranscriptCleanup.Preview("こんにちは\nご視聴ありがとうございました\n元気"));
    }

    [Theory]
    [InlineData("I use AI studio and ai.", "I use AI Studio and AI.")]   // longest first, any case
    [InlineData("category cat Cat.", "category Cat Cat.")]              // Latin: whole words only
    [InlineData("こねこのネコ", "こ猫の猫")]                               // kana: katakana folds, no word bounds
    [InlineData("x", "y")]                                               // a replacement is not matched again
    [InlineData("off", "off")]                                           // disabled entries take no part
    public void DictionaryCorrectionsRules(string text, string expected) =>
        Assert.Equal(expected, Dictionary("""
            AI	ai
            AI Studio	ai studio
            Cat	cat
            猫	ねこ
            y	x
            z	y
            on	off	0
            Hint
            """).Apply(text));

    /// <summary>
    /// A mark name converts only at the end of the text or before a comma, and the commas around it
    /// go. The Japanese names also accept はてな and ハテネ, are dropped after an existing ？, and stay as
    /// text after この.
    /// </summary>
    [Theory]
    [InlineData("Is it done question mark", "Is it done?")]
    [InlineData("Wow, Exclamation Point, nice", "Wow! nice")]
    [InlineData("What is the question mark for", "What is the question mark for")]
    [InlineData("questionmarks question marks", "questionmarks question marks")]
    [InlineData("本当ですか？ハテナマーク", "本当ですか？")]
    [InlineData("やったビックリマーク、次", "やった！次")]
    [InlineData("はてなマークで終わる", "はてなマークで終わる")]
    [InlineData("本当はてなマーク", "本当？")]
    [InlineData("本当ハテネマーク", "本当？")]
    [InlineData("ハテナマークを押す", "ハテナマークを押す")]
    [InlineData("このハテナマーク", "このハテナマーク")]
    [InlineData("ハテナマーク", "？")]
    public void SpokenMarkNamesBecomeMarksOnlyWhenDictated(string text, string expected) =>
        Assert.Equal(expected, SpokenPunctuation.Apply(text));

    /// <summary>
    /// Fillers go at the start, between commas, or alone between sentence ends. あの after hiragana,
    /// あー before ！, and なんか are kept, and so is a text that is nothing but a filler.
    /// </summary>
    [Theory]
    [InlineData("えーと、あの人はまあいい人です。", "あの人はまあいい人です。")]
    [InlineData("あの、それは、その、まあ、いい", "それは、いい")]
    [InlineData("これはあの、本です", "これはあの、本です")]           // after hiragana 'あの' is a word
    [InlineData("今日は。えー。晴れ", "今日は。晴れ")]
    [InlineData("あー！すごい", "あー！すごい")]
    [InlineData("えっと今日は", "今日は")]
    [InlineData("なんか、いい", "なんか、いい")]
    [InlineData("えー。", "えー。")]                                 // nothing but the filler: kept
    public void FillersGoOnlyWhereTheyAreNotWords(string text, string expected) =>
        Assert.Equal(expected, SpokenFillers.RuleStripped(text));
}
