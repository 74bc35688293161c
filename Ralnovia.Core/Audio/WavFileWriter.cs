using System;
using System.IO;
using System.Text;

namespace Ralnovia.Core.Audio;

/// <summary>
/// Writes the canonical 44-byte RIFF/WAVE header by hand and mono Int16
/// samples after it: no fact chunk, no LIST. The header is rewritten with
/// the final sizes on Finish.
/// </summary>
public sealed class WavFileWriter : IDisposable
{
    /// <summary>
    /// The header size is fixed, so samples always start at this offset and Finish can rewrite the
    /// header in place.
    /// </summary>
    public const int HeaderBytes = 44;

    private readonly FileStream _stream;
    private readonly int _sampleRate;
    private long _frames;
    private bool _finished;

    public WavFileWriter(string path, int sampleRate)
    {
        _sampleRate = sampleRate;
        _stream = new FileStream(path, FileMode.Create, FileAccess.Write,
            FileShare.Read);
        // The header is written with zero sizes so the samples land after it. A file never
        // finished declares an empty data chunk.
        _stream.Write(Header(sampleRate, 0));
    }

    public long Frames => _frames;
    public double DurationSeconds => (double)_frames / _sampleRate;

    public void Append(short[] samples, int count)
    {
        // Mono 16-bit samples take two bytes each. BlockCopy throws if count exceeds the samples
        // array.
        var bytes = new byte[count * 2];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        // BlockCopy copies in host byte order, and WAV samples are little-endian, so a big-endian
        // host would write swapped samples.
        if (!BitConverter.IsLittleEndian) throw new PlatformNotSupportedException();
        _stream.Write(bytes, 0, bytes.Length);
        _frames += count;
    }

    public void Finish()
    {
        // The guard makes Finish idempotent, so Dispose after an explicit Finish does not rewrite
        // the header.
        if (_finished) return;
        _finished = true;
        _stream.Seek(0, SeekOrigin.Begin);
        _stream.Write(Header(_sampleRate, _frames));
        _stream.Flush();
    }

    public void Dispose()
    {
        // The finally closes the stream even when the header rewrite throws.
        try { Finish(); }
        finally { _stream.Dispose(); }
    }

    public static byte[] Header(int sampleRate, long frames)
    {
        // For example, 48000 frames give 96000 data bytes and a RIFF size of 96036 (36 header
        // bytes after the RIFF size field, plus the data).
        long dataBytes = frames * 2;
        using var memory = new MemoryStream(HeaderBytes);
        using var writer = new BinaryWriter(memory, Encoding.ASCII);
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write((uint)(36 + dataBytes));
        writer.Write(Encoding.ASCII.GetBytes("WAVE"));
        writer.Write(Encoding.ASCII.GetBytes("fmt "));
        writer.Write(16u);                       // PCM fmt chunk size
        writer.Write((short)1);                  // format tag: PCM
        writer.Write((short)1);                  // channels
        writer.Write(sampleRate);
        // For example, 44100 Hz gives 88200 bytes per second.
        writer.Write(sampleRate * 16 / 8);       // byte rate
        writer.Write((short)2);                  // block align
        writer.Write((short)16);                 // bits per sample
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write((uint)dataBytes);
        writer.Flush();
        return memory.ToArray();
    }

    /// <summary>Data-chunk duration of a written clip, from its file size alone.</summary>
    public static double? DurationOf(string path, int sampleRate)
    {
        long dataBytes;
        try
        {
            dataBytes = new FileInfo(path).Length - HeaderBytes;
        }
        catch (IOException)
        {
            return null;
        }
        // For example, 88244 bytes at 44100 Hz give 88200 / 2 / 44100 = 1.0 s. A missing file, or
        // one holding only the header or less, gives null.
        return dataBytes <= 0 ? null : dataBytes / 2.0 / sampleRate;
    }
}
