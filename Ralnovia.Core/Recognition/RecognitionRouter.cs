using Ralnovia.Core.Logging;
using Ralnovia.Core.Seams;
using Ralnovia.Core.Settings;

namespace Ralnovia.Core.Recognition;

/// <summary>Starts sessions with whichever engine the user has chosen.</summary>
/// <remarks>
/// The router is the single place that maps the chosen engine to a
/// session; everything downstream sees only "start a session".
/// </remarks>
public sealed class RecognitionRouter(AppSettings settings, IRecognitionEngine whisper, Func<IRecognitionEngine> windows, IRecognitionEngine server, IRecognitionEngine? local = null) : IRecognitionEngine, IPreviewEngine
{
    /// <summary>
    /// Whether whisper speaks in place of the local streaming engine,
    /// whose models are not here yet.
    /// </summary>
    public Func<bool>? WhisperStandsInForLocal { get; set; }
    public IRecognitionEngine CreateSession()
    {
        var engine = Effective();
        // When whisper stands in, the log names both the effective engine and the chosen one.
        Log.Info("recognition: engine=" + engine + (engine == settings.RecognitionEngine ? "" : " (standing in for " + settings.RecognitionEngine + ", whose models are not here yet)"));
        return engine switch
        {
            "windows_online" => windows(),
            "ralnovia_server" => server is IRecognitionSessionFactory factory ? factory.CreateSession() : server,
            "local_streaming" => local is IRecognitionSessionFactory factory ? factory.CreateSession() : local ?? throw new InvalidOperationException("Local recognizer is not configured"),
            _ => whisper is IRecognitionSessionFactory factory ? factory.CreateSession() : whisper,
        };
    }
    /// <summary>
    /// The router never transcribes itself, so recording needs a session from CreateSession first.
    /// </summary>
    public Task<string> TranscribeAsync(RecognitionRequest request, CancellationToken cancellation) => throw new InvalidOperationException("Create a recognition session before recording.");
    /// <summary>
    /// The engine that will actually produce this session.
    /// Local streaming falls back to whisper while whisper stands in for it.
    /// </summary>
    public string Effective()
    {
        var engine = settings.RecognitionEngine;
        // With WhisperStandsInForLocal unset, local streaming stays local.
        return engine == "local_streaming" && (WhisperStandsInForLocal?.Invoke() ?? false) ? "whisper" : engine;
    }
    /// <summary>
    /// Preview is offered only while whisper is effective and whisper itself previews.
    /// </summary>
    public bool IsAvailable => Effective() == "whisper" && whisper is IPreviewEngine preview && preview.IsAvailable;
    /// <summary>
    /// Always asks whisper, whatever engine is chosen. The cast throws InvalidCastException if
    /// whisper is not an IPreviewEngine.
    /// </summary>
    public Task<string> PreviewAsync(string wavPath, string language, string vocabularyPrompt, double durationSeconds, CancellationToken cancellation) => ((IPreviewEngine)whisper).PreviewAsync(wavPath, language, vocabularyPrompt, durationSeconds, cancellation);
}
