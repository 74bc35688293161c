using System.Globalization;

namespace Ralnovia.Core.Recognition;

/// <summary>
/// Builds whisper-cli arguments from the recording's duration. A null duration adds no -ac or
/// speech-pad option.
/// </summary>
public static class WhisperInvocation
{
    /// <summary>Recordings shorter than this get a fixed VAD speech pad.</summary>
    public const double ShortRecordingSeconds = 2;

    /// <summary>VAD speech pad for short recordings.</summary>
    public const int ShortRecordingSpeechPadMs = 300;

    // Encoder frames per second of audio.
    public const int FramesPerSecond = 50;

    /// <summary>Argv for whisper-cli.</summary>
    public static IReadOnlyList<string> Arguments(
        string modelPath, string wavPath, string language, string outputPrefix, string vocabularyPrompt,
        string? vadModelPath, double? durationSeconds)
    {
        var invariant = CultureInfo.InvariantCulture;
        var arguments = new List<string>
        {
            "-m", modelPath, "-f", wavPath, "-l", language, "-otxt", "-of", outputPrefix, "-np",
        };
        // -ac is passed only for short recordings; otherwise whisper uses its full encoder window.
        if (AudioContext(durationSeconds) is { } context)
        {
            arguments.Add("-ac");
            arguments.Add(context.ToString(invariant));
        }

        // An empty vocabulary prompt leaves --prompt out entirely rather than passing an empty
        // value.
        if (vocabularyPrompt.Length > 0)
        {
            arguments.Add("--prompt");
            arguments.Add(vocabularyPrompt);
        }

        // The speech-pad option only ever follows --vad, since without a VAD model it would have
        // nothing to pad.
        if (vadModelPath is not null)
        {
            arguments.Add("--vad");
            arguments.Add("--vad-model");
            arguments.Add(vadModelPath);
            // The speech pad is set only for short recordings; otherwise the engine default applies.
            if (SpeechPadMs(durationSeconds) is { } pad)
            {
                arguments.Add("--vad-speech-pad-ms");
                arguments.Add(pad.ToString(invariant));
            }
        }

        return arguments;
    }

    /// <summary>VAD's speech pad for a recording of known duration. A recording below
    /// `ShortRecordingSeconds` gets a fixed 300 ms pad; longer or unknown durations keep the
    /// engine default.</summary>
    public static int? SpeechPadMs(double? duration) =>
        duration is < ShortRecordingSeconds ? ShortRecordingSpeechPadMs : null;

    /// <summary>Seconds added to the duration when sizing the encoder window.</summary>
    private const double ShortAudioTailSeconds = 3;

    /// <summary>Encoder window in frames: the duration plus a three-second tail, rounded up to a
    /// multiple of 64, at least 448 and at most the model's 1500 (whisper refuses more). Null (full
    /// window) for an unknown or non-positive duration, or one of 27 seconds or more.</summary>
    public static int? AudioContext(double? durationSeconds)
    {
        if (durationSeconds is not { } seconds || seconds <= 0 || seconds >= 27) return null;
        // Example: 5 s gives (5 + 3) × 50 = 400 frames, rounded up to 448. 20 s gives 1150,
        // rounded up to 1152.
        var exact = (int)Math.Ceiling((seconds + ShortAudioTailSeconds) * FramesPerSecond);
        // Rounding happens before the cap, so just under 27 s, 1500 frames round to 1536 and are
        // capped back to 1500.
        return Math.Min(1500, Math.Max(448, (exact + 63) / 64 * 64));
    }

    /// <summary>Timeout scaled by recording length; 600 s when the length is unknown.</summary>
    public static TimeSpan Deadline(double? durationSeconds) =>
        durationSeconds is { } seconds
            ? TimeSpan.FromSeconds(180 + seconds * 6)
            : TimeSpan.FromSeconds(600);
}
