using Ralnovia.Core.Recognition;

namespace Ralnovia.Core.Text;

/// <summary>A pause mark written where a sentence ends: 「ありがとうございます、では」 ends its
/// sentence with a full stop instead.</summary>
public static class PauseFullStop
{
    public static string Mend(string text)
    {
        var mended = text.ToCharArray();
        // Starts at 1, so a leading pause mark is kept. The sentence check reads at most the 32
        // original characters before the mark.
        for (var index = 1; index < mended.Length; index++)
            if (mended[index] == '、' && TranscriptReconciler.EndsSentence(text[Math.Max(0, index - 32)..index]))
                mended[index] = '。';
        return new string(mended);
    }
}
