using System;

namespace Ralnovia.Core.Seams;

/// <summary>
/// OS audio capture seam: delivers int16 frames and reports device loss.
/// </summary>
public interface IAudioCapture : IDisposable
{
    event Action<short[], int>? FramesAvailable;
    event Action? DeviceLost;
    /// <summary>
    /// A non-positive SampleRate makes DictationInputCleanup fall back to 16000 Hz.
    /// </summary>
    int SampleRate { get; }
    void Start(string deviceId);
    void Stop();
}
