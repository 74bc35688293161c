using Ralnovia.Core.Seams;

namespace Ralnovia.Core.Recognition;

/// <summary>Creates an independent local-recognition session.</summary>
public interface IRecognitionSessionFactory
{
    /// <summary>
    /// Each call creates a new session rather than handing back a shared one.
    /// </summary>
    IRecognitionEngine CreateSession();
}
