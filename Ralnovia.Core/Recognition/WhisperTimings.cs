/*
 * Extracts whisper.cpp's per-stage timing figures from the CLI's stderr into a record of
 * milliseconds. Each figure comes from the first `whisper_print_timings:` line carrying its key. A
 * missing or unparsable figure becomes NaN instead of throwing.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Ralnovia.Core.Recognition;

/// <summary>Stage timings printed by whisper.cpp to stderr.</summary>
public sealed record WhisperTimings(
    double LoadMilliseconds, double EncodeMilliseconds, double DecodeMilliseconds, double TotalMilliseconds)
{
    public static WhisperTimings Parse(string diagnostics)
    {
        static double Read(string diagnostics, string key)
        {
            var match = Regex.Match(diagnostics,
                @"whisper_print_timings:\s+" + key + @"\s+time\s*=\s*([\d.]+) ms");
            return match.Success
                   && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? value : double.NaN;
        }

        // Decode time is the sum of decode, batchd and sample, so one absent figure makes the
        // whole sum NaN.
        return new WhisperTimings(
            Read(diagnostics, "load"), Read(diagnostics, "encode"),
            Read(diagnostics, "decode") + Read(diagnostics, "batchd") + Read(diagnostics, "sample"),
            Read(diagnostics, "total"));
    }
}
