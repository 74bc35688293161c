using System.Text.Json;

namespace Ralnovia.Core.Recognition;

/// <summary>Reads the results a speech server sends while we stream audio to it.</summary>
/// <remarks>
/// A finished phrase carries its words under "result", each with its start and
/// end in the audio, and its whole text under "text"; between those the server
/// reports what it is hearing right now under "partial".
/// </remarks>
public static class OnlineSpeechResults
{
    /// <summary>What the speech is hearing right now (empty if the line has none).</summary>
    public static string PartialText(string json)
    {
        using var document = JsonDocument.Parse(json);
        // Malformed JSON throws from Parse. A missing or non-string "partial" gives an empty
        // string instead.
        return document.RootElement.TryGetProperty("partial", out var partial) && partial.ValueKind == JsonValueKind.String
            ? partial.GetString() ?? "" : "";
    }

    /// <summary>The words of a finished phrase; falls back to its text without positions if there are none.</summary>
    public static IReadOnlyList<SpeechWord> Words(string json)
    {
        using var document = JsonDocument.Parse(json);
        var words = new List<SpeechWord>();
        var hasPositions = document.RootElement.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.Array;
        if (hasPositions)
        {
            foreach (var word in result!.EnumerateArray())
            {
                // One missing or blank word rejects the whole phrase rather than just dropping
                // that word.
                if (!word.TryGetProperty("word", out var text) || text.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(text.GetString()))
                    throw new InvalidOperationException("Online result contains an invalid word");
                // Missing times become NaN. A time that is present but not a number throws from
                // GetDouble.
                var start = word.TryGetProperty("start", out var at) ? at.GetDouble() : double.NaN;
                var end = word.TryGetProperty("end", out var to) ? to.GetDouble() : double.NaN;
                words.Add(new SpeechWord(text.GetString()!, start, end));
            }
        }
        // Used only when "result" gave no words. A blank "text" leaves the list empty.
        if (words.Count == 0 && document.RootElement.TryGetProperty("text", out var spoken) && spoken.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(spoken.GetString()))
            words.Add(new SpeechWord(spoken.GetString()!, double.NaN, double.NaN));
        return words;
    }
}
