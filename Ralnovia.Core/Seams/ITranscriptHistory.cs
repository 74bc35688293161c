namespace Ralnovia.Core.Seams;

/// <summary>
/// Records dictated text in the transcript history.
/// </summary>
public interface ITranscriptHistory
{
    /// <summary>
    /// Each call adds one dictation entry to the history.
    /// </summary>
    void AddDictation(string text);
}
