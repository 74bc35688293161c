using Ralnovia.Core.Recognition;

namespace Ralnovia.Core.Text;

/// <summary>Run-on recognized Japanese, mended into sentences.</summary>
public static class RunOnSentence
{
    /// <summary>Kana adjective stems ending in か (ゆたかな, はるかな): their かな is the adjective's
    /// own ending, never the sentence-final かな of wonder.</summary>
    public static readonly string[] KanaAdjectives =
    [
        "ゆたか", "はるか", "あたたか", "あったか", "しずか", "たしか", "わずか", "おろか", "のどか",
        "あきらか", "にぎやか", "おだやか", "さわやか", "すこやか", "なめらか", "やわらか", "ほがらか",
        "ゆるやか", "あざやか", "ささやか", "しなやか", "こまやか", "ひそか",
    ];

    /// <summary>A full stop between sentences run together: where a sentence ending (as
    /// <see cref="TranscriptReconciler"/> knows them) is followed straight by a word in kanji or
    /// katakana (ありがとうございます今日は). Hiragana may still carry the sentence on (ですが, ますよね).</summary>
    public static string Mend(string text)
    {
        // The eight extra slots leave room for a few inserted full stops before the builder has to
        // grow.
        var mended = new System.Text.StringBuilder(text.Length + 8);
        for (var index = 0; index < text.Length; index++)
        {
            // The ranges are the katakana letters ァ–ヺ and the CJK unified ideographs. EndsSentence
            // sees at most the 32 characters before this one, so an ending longer than that is not
            // recognized.
            if (text[index] is >= '\u30a1' and <= '\u30fa' or >= '\u4e00' and <= '\u9fff'
                && TranscriptReconciler.EndsSentence(text[Math.Max(0, index - 32)..index]))
                mended.Append('。');
            mended.Append(text[index]);
        }
        return mended.ToString();
    }
}
