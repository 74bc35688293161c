// Stand-in: the tone code that every speech stand-in (Vosk, sherpa-onnx, whisper.cpp, the Ralnovia
// Server) decodes in place of real speech recognition, which cannot be had here.
namespace Ralnovia.Stubs;

/// <summary>One decoded word: its characters and where it starts and ends, in seconds.</summary>
public sealed record ToneWord(string Text, double Start, double End);

/// <summary>
/// 16 kHz mono audio in 100 ms blocks. A block whose RMS is under 1% of full scale is silent; a
/// voiced block's frequency f (from its zero crossings) names the hiragana U+3041 + round((f - 200) / 50).
/// A run of voiced blocks naming the same character is one character; a silent block ends a word.
/// </summary>
public static class ToneCode
{
    public const int SampleRate = 16000;
    public const int BlockSamples = SampleRate / 10;

    /// <summary>The character a block names, or null for a silent block (or one off the code).</summary>
    public static char? Block(ReadOnlySpan<float> block)
    {
        if (block.Length == 0) return null;
        double energy = 0;
        var crossings = 0;
        for (var i = 0; i < block.Length; i++)
        {
            energy += block[i] * block[i];
            if (i > 0 && (block[i - 1] < 0) != (block[i] < 0)) crossings++;
        }
        if (Math.Sqrt(energy / block.Length) < 0.01) return null;
        var frequency = crossings / 2.0 * SampleRate / block.Length;
        var code = 0x3041 + (int)Math.Round((frequency - 200) / 50);
        return code is >= 0x3041 and <= 0x3093 ? (char)code : null;
    }

    /// <summary>The words of whole blocks; a trailing partial block is left for later.</summary>
    public static List<ToneWord> Decode(ReadOnlySpan<float> samples)
    {
        var words = new List<ToneWord>();
        var text = new System.Text.StringBuilder();
        char? previous = null;
        var start = 0.0;
        var blocks = samples.Length / BlockSamples;
        for (var b = 0; b <= blocks; b++)
        {
            var character = b < blocks ? Block(samples.Slice(b * BlockSamples, BlockSamples)) : null;
            var at = b * 0.1;
            if (character is null)
            {
                if (text.Length > 0) words.Add(new ToneWord(text.ToString(), start, at));
                text.Clear();
            }
            else if (character != previous)
            {
                if (text.Length == 0) start = at;
                text.Append(character.Value);
            }
            previous = character;
        }
        return words;
    }

    public static List<ToneWord> Decode(ReadOnlySpan<short> samples)
    {
        var floats = new float[samples.Length];
        for (var i = 0; i < samples.Length; i++) floats[i] = samples[i] / 32768f;
        return Decode(floats);
    }

    /// <summary>The samples of a 16-bit PCM WAV file (its data chunk), as the stand-ins receive them.</summary>
    public static short[] ReadWav(byte[] wav)
    {
        var offset = 12;
        while (offset + 8 <= wav.Length)
        {
            var size = BitConverter.ToInt32(wav, offset + 4);
            if (wav.AsSpan(offset, 4).SequenceEqual("data"u8))
            {
                var length = Math.Min(size < 0 ? int.MaxValue : size, wav.Length - offset - 8);
                var samples = new short[length / 2];
                Buffer.BlockCopy(wav, offset + 8, samples, 0, samples.Length * 2);
                return samples;
            }
            offset += 8 + size + (size & 1);
        }
        throw new InvalidDataException("no data chunk");
    }
}
