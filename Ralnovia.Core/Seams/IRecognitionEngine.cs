using System.Threading;
using System.Threading.Tasks;

namespace Ralnovia.Core.Seams;

// Language and vocabulary travel per request, so both are read fresh for every transcription
public sealed record RecognitionRequest(string WavPath, string Language, string VocabularyPrompt, double? DurationSeconds);

// FlashKey is a translation id the UI maps to user-facing text
public sealed class RecognitionFailedException(string message, string flashKey = "dictation.flash.whisperError") : Exception(message)
{
    /// <summary>
    /// Defaults to the whisper error key when the thrower names none.
    /// </summary>
    public string FlashKey { get; } = flashKey;
}

// The UI-only display contract shared by inline recording and standalone transcription
public interface IDictationFeedback
{
    // Arrives before the engine is ready; by default it shows the listening state
    void Preparing(bool liveText) => Listening(liveText);

    /// <summary>
    /// Implementations that don't override Preparing also receive this call before the engine is
    /// ready.
    /// </summary>
    void Listening(bool liveText);
    void PreviewText(string text);
    void Level(double level);
    void Processing();
    void Hide();

    // A transient end-of-session message
    void Flash(string key);
}

/// <summary>
/// Speech recognition engine seam: transcribes one request.
/// </summary>
public interface IRecognitionEngine
{
    /// <summary>
    /// Each call carries its own language and vocabulary; nothing from an earlier request carries
    /// over.
    /// </summary>
    Task<string> TranscribeAsync(RecognitionRequest request, CancellationToken cancellation);
}
