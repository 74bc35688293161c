/*
 * Copies caller audio buffers into a bounded channel and feeds them in posting order to one
 * consumer on a background drain task that the constructor starts. A shared sample counter goes up
 * when a frame is posted and down after the frame is consumed, which caps queued audio at
 * sampleRate × maximumQueuedSeconds. Going over the cap, finding the channel full, or a consumer
 * exception closes the pump once and runs the fault callback on the thread pool. In each of those
 * cases the drain task ends with RecognitionFailedException. CompleteAsync stops new posts and
 * returns the drain task.
 */
using System.Threading.Channels;
using Ralnovia.Core.Seams;

namespace Ralnovia.Core.Dictation;

/// <summary>오디오 프레임의 소유권을 받아 무손실 순서대로 한 소비자에게 전달한다.</summary>
public sealed class AudioFramePump
{
    private readonly System.Action<short[], int> _consume;
    private readonly System.Action _faulted;
    private readonly int _maximumSamples;
    private readonly Task _drained;
    private int _queuedSamples;
    private int _closed;
    private int _failed;
    private readonly Channel<short[]> _frames = Channel.CreateBounded<short[]>(new BoundedChannelOptions(256)
    { SingleReader = true, SingleWriter = false, FullMode = BoundedChannelFullMode.Wait });
    public AudioFramePump(int sampleRate, System.Action<short[], int> consume, System.Action faulted, double maximumQueuedSeconds = 10.0)
    {
        if (sampleRate <= 0 || maximumQueuedSeconds <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        // For example, 16000 Hz × 10 s gives 160000 samples; checked throws OverflowException if
        // the product exceeds int range.
        _maximumSamples = checked((int)(sampleRate * maximumQueuedSeconds));
        _consume = consume;
        _faulted = faulted;
        _drained = Task.Run(DrainAsync);
    }
    /// <summary>프레임을 호출자에게서 복사한다. 한도를 넘으면 부분 저장 대신 세션 실패로 닫는다.</summary>
    public bool Post(short[] samples, int count)
    {
        if (Volatile.Read(ref _closed) != 0) return false;
        if (count < 0 || count > samples.Length) throw new ArgumentOutOfRangeException(nameof(count));
        if (count == 0) return true;
        // Samples are reserved before copying, so concurrent posters cannot jointly pass the cap;
        // on overflow the reservation is undone and the whole session fails instead of dropping
        // this frame.
        if (Interlocked.Add(ref _queuedSamples, count) > _maximumSamples)
        {
            Interlocked.Add(ref _queuedSamples, -count);
            Fail();
            return false;
        }
        var owned = new short[count];
        Array.Copy(samples, owned, count);
        // TryWrite does not wait; it returns false when all 256 slots are full or the writer is
        // completed.
        if (_frames.Writer.TryWrite(owned)) return true;
        Interlocked.Add(ref _queuedSamples, -count);
        // A post that races CompleteAsync just returns false without failing the session.
        if (Volatile.Read(ref _closed) == 0) Fail();
        return false;
    }
    public Task CompleteAsync()
    {
        Interlocked.Exchange(ref _closed, 1);
        _frames.Writer.TryComplete();
        return _drained;
    }
    private void Fail()
    {
        // Only the first caller runs the fault path and callback.
        if (Interlocked.Exchange(ref _failed, 1) != 0) return;
        Interlocked.Exchange(ref _closed, 1);
        _frames.Writer.TryComplete();
        _ = Task.Run(_faulted);
    }
    private async Task DrainAsync()
    {
        try
        {
            await foreach (var frame in _frames.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                // After a failure, remaining frames are discarded unconsumed but still subtracted
                // from the counter.
                try { if (Volatile.Read(ref _failed) == 0) _consume(frame, frame.Length); }
                finally { Interlocked.Add(ref _queuedSamples, -frame.Length); }
            }
            // The failure is raised only after the channel has fully drained.
            if (Volatile.Read(ref _failed) != 0) throw new RecognitionFailedException("audio processing queue overflowed; no partial text will be inserted", "dictation.flash.micError");
        }
        catch (RecognitionFailedException)
        {
            Fail();
            throw;
        }
        catch (Exception exception)
        {
            Fail();
            throw new RecognitionFailedException("audio processing failed: " + exception.GetType().Name, "dictation.flash.micError");
        }
    }
}
