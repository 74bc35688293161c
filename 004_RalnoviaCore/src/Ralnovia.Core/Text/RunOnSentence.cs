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
}
