/*
 * Extends a recognition engine with a live session that is started asynchronously and passes text
 * to a preview callback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ralnovia.Core.Seams;

namespace Ralnovia.Core.Recognition;

public interface ILiveRecognitionEngine : IRecognitionEngine
{
    event Action? Ended;
    Task BeginAsync(string language, Action<string> preview, CancellationToken cancellation);
}
