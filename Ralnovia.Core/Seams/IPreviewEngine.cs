using System.Threading;
using System.Threading.Tasks;

namespace Ralnovia.Core.Seams;

/// <summary>
/// Talk-as-you-type preview seam. Implementations must be cancellable.
/// </summary>
public interface IPreviewEngine
{
    bool IsAvailable { get; }
    /// <summary>
    /// PreviewAsync may return null, so callers must handle a missing preview.
    /// </summary>
    Task<string?> PreviewAsync(string wavPath, string language, string? vocabularyPrompt,
        double durationSeconds, CancellationToken cancellation);
}
