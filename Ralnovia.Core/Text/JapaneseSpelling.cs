namespace Ralnovia.Core.Text;

/// <summary>One spelling for characters Japanese text writes two ways: full-width Latin letters and
/// digits become ASCII (ＡＢＣ１２３ → ABC123), half-width katakana becomes full-width (ｶﾞｲﾄﾞ → ガイド).</summary>
public static class JapaneseSpelling
{
    public static string Normalize(string text)
    {
        var normalized = new System.Text.StringBuilder(text.Length);
        var halfWidth = new System.Text.StringBuilder();
        foreach (var c in text)
        {
            // Half-width katakana and half-width punctuation, U+FF61 to U+FF9F, are held back as a
            // run.
            if (c is >= '\uff61' and <= '\uff9f')
            {
                halfWidth.Append(c);
                continue;
            }
            // Half-width katakana folds as a run so that a sound mark joins the kana before it.
            normalized.Append(halfWidth.ToString().Normalize(System.Text.NormalizationForm.FormKC));
            // Each run is flushed by the next character that is outside the half-width range.
            halfWidth.Clear();
            // Full-width letters and digits sit 0xFEE0 above ASCII. Ａ (U+FF21) becomes A (U+0041).
            normalized.Append(c is >= '０' and <= '９' or >= 'Ａ' and <= 'Ｚ' or >= 'ａ' and <= 'ｚ' ? (char)(c - 0xfee0) : c);
        }
        // Flushes a half-width run at the end of the text.
        return normalized.Append(halfWidth.ToString().Normalize(System.Text.NormalizationForm.FormKC)).ToString();
    }
}
