// Stand-in: the Vosk speech recognizer's .NET binding (package Vosk), which cannot be had here.
// Only the members JapaneseRecognizer calls; it hears the tone code (ToneCode.cs) and answers in
// Vosk's JSON shapes: {"result":[{"end","start","word"}...],"text":"w1 w2"} and {"partial":"w1 w2"}.
using System.Text.Json;
using Ralnovia.Stubs;

namespace Vosk;

public static class Vosk
{
    public static void SetLogLevel(int level) { }
}

/// <summary>A model folder; it only has to exist.</summary>
public sealed class Model : IDisposable
{
    public Model(string path)
    {
        if (!Directory.Exists(path)) throw new DirectoryNotFoundException("Vosk model not found: " + path);
    }

    public void Dispose() { }
}

/// <summary>Streams 16 kHz audio; a phrase is finished once half a second of silence follows its last word.</summary>
public sealed class VoskRecognizer : IDisposable
{
    const double PhrasePause = 0.5;
    readonly List<short> _heard = new();
    long _heardFrom;
    bool _words;
    string _result = Json([], false);

    public VoskRecognizer(Model model, float sampleRate) { }

    public void SetWords(bool words) => _words = words;

    public bool AcceptWaveform(short[] data, int len)
    {
        _heard.AddRange(data.AsSpan(0, len));
        var words = ToneCode.Decode(_heard.ToArray());
        var wholeBlocks = _heard.Count / ToneCode.BlockSamples;
        if (words.Count == 0 || wholeBlocks * 0.1 - words[^1].End < PhrasePause - 1e-9) return false;
        _result = Take(wholeBlocks * ToneCode.BlockSamples);
        return true;
    }

    public string Result() => _result;

    public string PartialResult() =>
        JsonSerializer.Serialize(new Dictionary<string, string> { ["partial"] = string.Join(" ", ToneCode.Decode(_heard.ToArray()).Select(w => w.Text)) });

    public string FinalResult() => Take(_heard.Count);

    /// <summary>The phrase in the first samples heard, timed from the start of the stream; those samples are then forgotten.</summary>
    string Take(int samples)
    {
        var offset = _heardFrom / (double)ToneCode.SampleRate;
        var words = ToneCode.Decode(_heard.GetRange(0, samples).ToArray()).Select(w => w with { Start = w.Start + offset, End = w.End + offset }).ToList();
        _heard.RemoveRange(0, samples);
        _heardFrom += samples;
        return Json(words, _words);
    }

    static string Json(List<ToneWord> words, bool withWords)
    {
        var text = string.Join(" ", words.Select(w => w.Text));
        return withWords && words.Count > 0
            ? JsonSerializer.Serialize(new { result = words.Select(w => new { end = w.End, start = w.Start, word = w.Text }), text })
            : JsonSerializer.Serialize(new { text });
    }

    public void Dispose() { }
}
