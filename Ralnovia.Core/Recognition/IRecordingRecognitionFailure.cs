using System;

namespace Ralnovia.Core.Recognition;

/// <summary>
/// Optional recognizer signal for work that failed after a call has
/// returned.
/// </summary>
public interface IRecordingRecognitionFailure
{
    /// <summary>
    /// This event is needed because such failures cannot surface as exceptions from the returned
    /// call.
    /// </summary>
    event Action? Failed;
}
