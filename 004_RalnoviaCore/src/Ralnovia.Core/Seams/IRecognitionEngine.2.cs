using System.Threading;
using System.Threading.Tasks;

namespace Ralnovia.Core.Seams;

/// <summary>
/// Speech recognition engine seam: transcribes one request.
/// </summary>
public interface IRecognitionEngine
{
    Task<string> TranscribeAsync(RecognitionRequest request, CancellationToken cancellation);
}
