using System;

namespace Ralnovia.Core.Audio;

/// <summary>
/// Retains the recent capture timeline in one contiguous ring buffer.
/// Samples are addressed by their absolute timeline offset; once older than
/// capacity, that offset simply no longer resolves.
/// </summary>
public sealed class PcmTimeline(int capacity)
{
    private readonly float[] _samples = capacity > 0 ? new float[capacity]
        : throw new ArgumentOutOfRangeException(nameof(capacity));

    public long Count { get; private set; }

    /// <summary>
    /// Example: capacity 100 and Count 250 give Oldest 150, since samples 0 to 149 were
    /// overwritten.
    /// </summary>
    public long Oldest => Math.Max(0, Count - _samples.Length);

    public void Append(ReadOnlySpan<float> samples)
    {
        foreach (float sample in samples)
            _samples[Count++ % _samples.Length] = sample;
    }

    public float[] Copy(long start, long end)
    {
        // Offsets below Oldest are already overwritten. An equal start and end returns an empty
        // array.
        if (start < Oldest || end > Count || end < start)
            throw new ArgumentOutOfRangeException(nameof(start));
        var output = new float[checked((int)(end - start))];
        for (int i = 0; i < output.Length; i++)
            output[i] = _samples[(int)((start + i) % _samples.Length)];
        return output;
    }
}
