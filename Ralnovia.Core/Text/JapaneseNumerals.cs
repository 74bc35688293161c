namespace Ralnovia.Core.Text;

/// <summary>Numbers written in kanji numerals, in Arabic digits: 二十三 → 23, 三千五百 → 3500,
/// 一万二千 → 12000, 二〇二四 → 2024. A lone numeral (一人, 十分) and a run that is no number
/// (万一) stay as they are.</summary>
public static class JapaneseNumerals
{
    const string Digits = "〇一二三四五六七八九";
    const string Units = "十百千";
    const string Myriads = "万億";

    public static string ToArabic(string text)
    {
        var written = new System.Text.StringBuilder(text.Length);
        var index = 0;
        while (index < text.Length)
        {
            var end = index;
            // A run is the longest stretch of characters from any of the three sets.
            while (end < text.Length && (Digits + Units + Myriads).Contains(text[end]))
                end++;
            if (end == index)
            {
                written.Append(text[index++]);
                continue;
            }
            var run = text[index..end];
            // A single numeral is never converted, so 一人 and 十分 stay as written.
            written.Append(run.Length > 1 && Number(run) is { } number ? number.ToString(System.Globalization.CultureInfo.InvariantCulture) : run);
            index = end;
        }
        return written.ToString();
    }

    /// <summary>The value of a run of numerals, or null where it reads as no number.</summary>
    static long? Number(string run)
    {
        // Read digit by digit (二〇二四) when the run has no unit.
        if (run.All(Digits.Contains))
            return long.Parse(string.Concat(run.Select(c => (char)('0' + Digits.IndexOf(c)))), System.Globalization.CultureInfo.InvariantCulture);
        // section holds the value below the current myriad; total holds the finished 万 and 億
        // groups.
        long total = 0, section = 0;
        int digit = -1, lastUnit = int.MaxValue, lastMyriad = int.MaxValue;
        foreach (var c in run)
        {
            if (Digits.IndexOf(c) is var value and >= 0)
            {
                // Two digits in a row, or 〇 among units, read as no number. For example, 二三十 stays
                // as written.
                if (digit >= 0 || value == 0) return null;
                digit = value;
            }
            else if (Units.IndexOf(c) is var unit and >= 0)
            {
                // Units must fall from left to right. 十百 and 百百 read as no number.
                if (unit >= lastUnit) return null;
                // A unit with no digit before it counts as one: 三千五百 is 3 × 1000 + 5 × 100 = 3500,
                // and 百 alone is 100.
                section += (digit < 0 ? 1 : digit) * (long)Math.Pow(10, unit + 1);
                lastUnit = unit;
                digit = -1;
            }
            else
            {
                var myriad = Myriads.IndexOf(c);
                section += Math.Max(digit, 0);
                // A myriad needs a nonzero value before it and must be smaller than the last one.
                // So 万一 and 一万一億 both read as no number.
                if (section == 0 || myriad >= lastMyriad) return null;
                // 一万二千: the 万 adds 1 × 10000, then 二千 adds 2000, giving 12000.
                total += section * (long)Math.Pow(10_000, myriad + 1);
                (section, digit, lastUnit, lastMyriad) = (0, -1, int.MaxValue, myriad);
            }
        }
        return total + section + Math.Max(digit, 0);
    }
}
