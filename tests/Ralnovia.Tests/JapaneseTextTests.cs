using Ralnovia.Core.Recognition;
using Ralnovia.Core.Text;

namespace Ralnovia.Tests;

public class JapaneseTextTests
{
    [Theory]
    [InlineData("ありがとうございます今日は", "ありがとうございます。今日は")]
    [InlineData("行きますよねテスト", "行きますよね。テスト")]
    [InlineData("いいかな明日", "いいかな。明日")]
    [InlineData("ゆたかな自然", "ゆたかな自然")]           // an adjective's かな ends no sentence
    [InlineData("ですが今日", "ですが今日")]
    [InlineData("ありがとうございますよろしく", "ありがとうございますよろしく")]  // hiragana may carry it on
    [InlineData("です。今日", "です。今日")]
    public void RunOnSentencesAreStopped(string heard, string written) => Assert.Equal(written, RunOnSentence.Mend(heard));

    [Theory]
    [InlineData("ありがとうございます、では", "ありがとうございます。では")]
    [InlineData("するかな、", "するかな。")]
    [InlineData("今日は、晴れです", "今日は、晴れです")]
    public void APauseMarkAtASentenceEndIsAFullStop(string heard, string written) => Assert.Equal(written, PauseFullStop.Mend(heard));

    [Theory]
    [InlineData("二十三歳", "23歳")]
    [InlineData("三千五百円", "3500円")]
    [InlineData("一万二千人", "12000人")]
    [InlineData("三億五千万", "350000000")]
    [InlineData("二〇二四年", "2024年")]
    [InlineData("一人で十分", "一人で十分")]              // lone numerals stay
    [InlineData("万一百百", "万一百百")]                  // no number
    public void KanjiNumbersBecomeDigits(string heard, string written) => Assert.Equal(written, JapaneseNumerals.ToArabic(heard));

    [Theory]
    [InlineData("ＡＢＣ１２３ｘ", "ABC123x")]
    [InlineData("ｶﾞｲﾄﾞの｢ﾃｽﾄ｣", "ガイドの「テスト」")]
    [InlineData("本当？はい！", "本当？はい！")]
    public void OneSpellingForWideAndNarrowCharacters(string heard, string written) => Assert.Equal(written, JapaneseSpelling.Normalize(heard));

    static TranscriptMergeResult Merge(UtteranceCorrection[] corrections, params (string Text, double Start, double End)[] words) =>
        TranscriptReconciler.Merge(words.Select(w => new SpeechWord(w.Text, w.Start, w.End)).ToList(), corrections);

    [Fact]
    public void CorrectionsReplaceSpokenWordsAndPausesBecomeMarks()
    {
        // Pauses: a clause pause is a comma, a sentence ending a full stop.
        Assert.Equal(new("今日は、晴れです。", 0, 0), Merge([], ("今日", 0, 0.4), ("は", 0.4, 0.5), ("晴れ", 1.0, 1.4), ("です", 1.4, 1.7)));
        // An adjective's かな is no sentence ending; a wondering かな is.
        Assert.Equal("ゆたかな、国", Merge([], ("ゆたかな", 0, 0.5), ("国", 1.0, 1.3)).Text);
        Assert.Equal("するかな。国", Merge([], ("するかな", 0, 0.5), ("国", 1.0, 1.3)).Text);
        // A correction of comparable length replaces the words it covers; a much shorter one is rejected.
        Assert.Equal(new("今日は晴れ", 1, 0), Merge([new(0, 0.6, "今日は")], ("きょう", 0, 0.4), ("わ", 0.4, 0.6), ("晴れ", 0.6, 0.9)));
        Assert.Equal(new("ありがとうございます。", 0, 1), Merge([new(0, 1.2, "あ")], ("ありがとうございます", 0, 1.0)));
        // A correction cut inside a word is rejected; untimed words are kept as spoken.
        Assert.Equal(new("ありがとうございます。", 0, 1), Merge([new(0.5, 1.2, "ございます")], ("ありがとう", 0.2, 0.8), ("ございます", 0.8, 1.2)));
        Assert.Equal(new("今日は", 0, 1), Merge([new(0, 1, "今日")], ("今日", double.NaN, double.NaN), ("は", 0.4, 0.5)));
    }
}
