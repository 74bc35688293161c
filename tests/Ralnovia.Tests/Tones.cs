using Ralnovia.Core.Audio;

namespace Ralnovia.Tests;

/// <summary>Synthesizes the tone code (README, stand-ins) for the text a test expects: each
/// character a 300 ms tone, a space a word break, silence before and after.</summary>
public static class Tones
{
    public const int Rate = 16000;

    public static short[] Samples(string text, int leadBlocks = 2, int tailBlocks = 3)
    {
        var samples = new List<short>();
        // One block is 1600 samples, 100 ms at 16 kHz. The defaults give 200 ms of lead and 300 ms
        // of tail.
        void Silence(int blocks) => samples.AddRange(new short[blocks * 1600]);
        Silence(leadBlocks);
        foreach (var character in text)
        {
            if (character == ' ') { Silence(1); continue; }
            // Each code point above U+3041 adds 50 Hz: U+3042 gives 250 Hz.
            var frequency = 200 + 50 * (character - 0x3041);
            for (var i = 0; i < 3 * 1600; i++)
                samples.Add((short)(9000 * Math.Sin(2 * Math.PI * frequency * (i + 0.5) / Rate)));
        }
        Silence(tailBlocks);
        return samples.ToArray();
    }

    public static string Wav(string directory, string text, string name = "tones.wav")
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, name);
        var samples = Samples(text);
        using var writer = new WavFileWriter(path, Rate);
        writer.Append(samples, samples.Length);
        writer.Finish();
        return path;
    }
}
