using Ralnovia.Core.Audio;
using Ralnovia.Platform.Audio;

namespace Ralnovia.Tests;

public class PlatformTests
{
    // RALNOVIA_TEST_AUDIO: the WAV stands in for the microphone, played in 100 ms frames at the
    // microphone's rate and followed by silence.
    [Fact]
    public void TestAudioCaptureDeliversTheFileThenSilence()
    {
        var directory = Path.Combine(Path.GetTempPath(), "ralnovia-capture-" + Guid.NewGuid().ToString("N"));
        try
        {
            var path = Tones.Wav(directory, "あい");
            var expected = Tones.Samples("あい");
            var received = new List<short>();
            var counts = new HashSet<int>();
            var enough = new ManualResetEventSlim();
            using var capture = new WavFileCapture(path);
            capture.FramesAvailable += (samples, count) =>
            {
                // The handler runs on the capture's thread while the test thread reads these
                // lists, so both sides lock the same object.
                lock (received)
                {
                    counts.Add(count);
                    received.AddRange(samples.Take(count));
                    // 3200 is two 100 ms frames past the file, so the tail check below covers
                    // silence the capture made up, not just the file's own trailing zeros.
                    if (received.Count >= expected.Length + 3200) enough.Set();
                }
            };

            Assert.Equal(16000, capture.SampleRate);
            capture.Start("");
            Assert.True(enough.Wait(TimeSpan.FromSeconds(10)));
            capture.Stop();

            lock (received)
            {
                // Every callback carries exactly 1600 samples (100 ms at 16 kHz). The file is 2 +
                // 3 + 3 + 3 = 11 blocks of 1600, so no short final frame is expected.
                Assert.Equal([1600], counts);
                Assert.Equal(expected, received.Take(expected.Length));
                Assert.All(received.Skip(expected.Length), sample => Assert.Equal(0, sample));
            }
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }

    // Only 16 kHz mono 16-bit PCM is accepted; chunks other than fmt and data are skipped.
    [Fact]
    public void TestAudioReaderSkipsOtherChunksAndRefusesOtherFormats()
    {
        var directory = Path.Combine(Path.GetTempPath(), "ralnovia-wav-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            string Write(string name, int rate, short channels, bool listChunk, int samples = 1600)
            {
                var path = Path.Combine(directory, name);
                using var writer = new BinaryWriter(File.Create(path));
                var header = WavFileWriter.Header(rate, samples);
                // Offset 22 is the channel count in a canonical WAV header; it is overwritten here
                // to build the stereo case.
                BitConverter.TryWriteBytes(header.AsSpan(22), channels);
                writer.Write(header, 0, 12);
                if (listChunk)
                {
                    // A LIST chunk of size 4 holding "INFO", placed before fmt, forces the reader
                    // to skip by the chunk's size field.
                    writer.Write("LIST"u8.ToArray());
                    writer.Write(4);
                    writer.Write("INFO"u8.ToArray());
                }
                writer.Write(header, 12, 24);
                writer.Write("data"u8.ToArray());
                writer.Write(samples * 2);
                for (var i = 0; i < samples; i++) writer.Write((short)1000);
                return path;
            }

            var frames = new List<short[]>();
            var delivered = new ManualResetEventSlim();
            using (var capture = new WavFileCapture(Write("list.wav", 16000, 1, true)))
            {
                capture.FramesAvailable += (samples, count) =>
                {
                    lock (frames) frames.Add(samples[..count]);
                    delivered.Set();
                };
                capture.Start("");
                Assert.True(delivered.Wait(TimeSpan.FromSeconds(5)));
            }
            // A first frame of all 1000s shows reading began at the data chunk, not inside the
            // LIST bytes.
            Assert.All(frames[0], sample => Assert.Equal(1000, sample));

            Assert.Throws<InvalidDataException>(() => new WavFileCapture(Write("44k.wav", 44100, 1, false)));
            Assert.Throws<InvalidDataException>(() => new WavFileCapture(Write("stereo.wav", 16000, 2, false)));
            File.WriteAllBytes(Path.Combine(directory, "text.wav"), "not audio at all"u8.ToArray());
            Assert.Throws<InvalidDataException>(() => new WavFileCapture(Path.Combine(directory, "text.wav")));
        }
        finally
        {
            Directory.Delete(directory, true);
        }
    }
}
