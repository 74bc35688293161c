/*
 * Stands in for a microphone by playing a 16 kHz mono 16-bit PCM WAV file as capture events. The
 * constructor reads the whole data chunk into memory once. Start launches a background thread that
 * hands out 100 ms chunks at about real-time pace, then sends zero-filled chunks for as long as it
 * runs. Start and Stop share the thread handle under the lock, and clearing the volatile running
 * flag is what ends the playback loop. DeviceLost never fires.
 */
using System;
using System.IO;
using System.Threading;
using Ralnovia.Core.Logging;
using Ralnovia.Core.Seams;

namespace Ralnovia.Platform.Audio;

/// <summary>
/// Replaces the microphone with a WAV file when RALNOVIA_TEST_AUDIO is set, so recognition
/// can run end to end without a microphone. The file is played in real-time chunks and
/// followed by silence.
/// </summary>
public sealed class WavFileCapture : IAudioCapture
{
    private const int Rate = 16000;
    private const int ChunkMilliseconds = 100; // 1600 samples

    private readonly object _gate = new();
    private readonly short[] _speech;

    public WavFileCapture(string path)
    {
        _speech = ReadPcm16Mono16k(path);
        Log.Warn(
            $"TEST AUDIO: the microphone is replaced by {Path.GetFileName(path)} "
            + $"({_speech.Length / Rate} s), because RALNOVIA_TEST_AUDIO is set"
        );
    }
    private Thread? _thread;
    private volatile bool _running;

    public event Action<short[], int>? FramesAvailable;

    // The file never disappears; the event exists for the interface's sake.
    public event Action? DeviceLost
    {
        add { }
        remove { }
    }

    public int SampleRate => Rate;

    public void Start(string deviceId)
    {
        // Stopping first makes a second Start replace the old playback thread rather than run two
        // at once. Because the read offset is local to Play, each new thread replays the file from
        // the start.
        Stop();
        lock (_gate)
        {
            _running = true;
            _thread = new Thread(Play) { IsBackground = true, Name = "test audio" };
            _thread.Start();
        }
    }

    public void Stop()
    {
        Thread? thread;
        lock (_gate)
        {
            _running = false;
            thread = _thread;
            _thread = null;
        }
        // A FramesAvailable handler that calls Stop runs on the playback thread, and joining
        // itself would never return. The join is bounded to one second, so a handler blocked
        // longer leaves the thread to exit on its own.
        if (thread is not null && thread != Thread.CurrentThread)
        {
            thread.Join(1_000);
        }
    }

    private void Play()
    {
        int chunk = Rate * ChunkMilliseconds / 1000;
        // One buffer is reused for every chunk, so a listener that keeps samples must copy them
        // before the next chunk overwrites it.
        var buffer = new short[chunk];
        int offset = 0;
        while (_running)
        {
            int index;
            for (index = 0; index < chunk; index += 1)
            {
                // Past the end of the file every sample is zero. A file of 40,800 samples fills 25
                // chunks, the 26th is half speech and half zeros, and every later chunk is
                // silence.
                buffer[index] = offset < _speech.Length ? _speech[offset++] : (short)0;
            }
            FramesAvailable?.Invoke(buffer, chunk);
            Thread.Sleep(ChunkMilliseconds);
        }
    }

    // RIFF (WAVE): fmt + data chunks, PCM, 16 kHz mono 16-bit only; any other chunk is skipped.
    private static short[] ReadPcm16Mono16k(string path)
    {
        using var stream = new BinaryReader(File.OpenRead(path));
        if (new string(stream.ReadChars(4)) != "RIFF")
        {
            throw new InvalidDataException($"not a WAV file: {path}");
        }
        // The RIFF size field is read and discarded. The chunk loop runs to the stream's actual
        // length instead.
        stream.ReadInt32();
        if (new string(stream.ReadChars(4)) != "WAVE")
        {
            throw new InvalidDataException($"not a WAV file: {path}");
        }
        while (stream.BaseStream.Position < stream.BaseStream.Length)
        {
            string id = new(stream.ReadChars(4));
            int size = stream.ReadInt32();
            if (id == "fmt ")
            {
                short format = stream.ReadInt16();
                short channels = stream.ReadInt16();
                int rate = stream.ReadInt32();
                // Byte rate and block align are read and discarded, so 16 bytes of the fmt chunk
                // have been consumed.
                stream.ReadInt32();
                stream.ReadInt16();
                short bits = stream.ReadInt16();
                if (format != 1 || channels != 1 || rate != Rate || bits != 16)
                {
                    throw new InvalidDataException($"the test audio must be 16 kHz mono 16-bit PCM: {path}");
                }
                // A fmt chunk longer than 16 bytes has its remainder skipped. For an 18-byte one
                // that is 2 bytes.
                stream.BaseStream.Seek(size - 16, SeekOrigin.Current);
            }
            else if (id == "data")
            {
                // An odd data size drops the trailing byte: 3201 bytes give 1600 samples.
                var speech = new short[size / 2];
                int index;
                for (index = 0; index < speech.Length; index += 1)
                {
                    speech[index] = stream.ReadInt16();
                }
                return speech;
            }
            else
            {
                // Chunks are word-aligned, so an odd-sized chunk is followed by one pad byte. A
                // 7-byte chunk moves the stream 8 bytes ahead.
                stream.BaseStream.Seek(size + (size & 1), SeekOrigin.Current);
            }
        }
        // Reached when the file ends without a data chunk.
        throw new InvalidDataException($"no audio in {path}");
    }

    public void Dispose()
    {
        Stop();
    }
}
