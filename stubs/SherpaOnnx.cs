// Stand-in: sherpa-onnx's .NET binding (package org.k2fsa.sherpa.onnx), which cannot be had here.
// Only the members JapaneseRecognizer calls. The offline transducer recognizer and the Silero voice
// activity detector hear the tone code (ToneCode.cs); the model files only have to exist.
using Ralnovia.Stubs;

namespace SherpaOnnx;

public sealed class OfflineTransducerModelConfig
{
    public string Encoder { get; set; } = "";
    public string Decoder { get; set; } = "";
    public string Joiner { get; set; } = "";
}

public sealed class OfflineModelConfig
{
    public OfflineTransducerModelConfig Transducer { get; } = new();
    public string Tokens { get; set; } = "";
    public int NumThreads { get; set; }
    public string Provider { get; set; } = "";
}

public sealed class OfflineRecognizerConfig
{
    public OfflineModelConfig ModelConfig { get; } = new();
    public string DecodingMethod { get; set; } = "";
    public string HotwordsFile { get; set; } = "";
    public float HotwordsScore { get; set; }
}

public sealed class OfflineRecognizerResult
{
    public string Text { get; internal set; } = "";
}

public sealed class OfflineStream : IDisposable
{
    internal readonly List<float> Samples = new();
    public OfflineRecognizerResult Result { get; } = new();

    public void AcceptWaveform(int sampleRate, float[] samples) => Samples.AddRange(samples);

    public void Dispose() { }
}

/// <summary>Writes the characters of the tone code it hears, its words run together.</summary>
public sealed class OfflineRecognizer : IDisposable
{
    public OfflineRecognizer(OfflineRecognizerConfig config)
    {
        var model = config.ModelConfig;
        foreach (var file in new[] { model.Tokens, model.Transducer.Encoder, model.Transducer.Decoder, model.Transducer.Joiner })
            if (!File.Exists(file)) throw new FileNotFoundException("Model file not found", file);
    }

    public OfflineStream CreateStream() => new();

    public void Decode(OfflineStream stream) =>
        stream.Result.Text = string.Concat(ToneCode.Decode(stream.Samples.ToArray()).Select(w => w.Text));

    public void Dispose() { }
}

public sealed class SileroVadModelConfig
{
    public string Model { get; set; } = "";
    public float MinSilenceDuration { get; set; }
    public float MinSpeechDuration { get; set; }
    public float MaxSpeechDuration { get; set; }
}

public sealed class VadModelConfig
{
    public SileroVadModelConfig SileroVad { get; } = new();
    public string Provider { get; set; } = "";
}

public sealed class SpeechSegment
{
    public long Start { get; init; }
    public float[] Samples { get; init; } = [];
}

/// <summary>Marks each voiced 100 ms block as speech; a segment closes after MinSilenceDuration of
/// silence and is reported with its first sample and its samples up to its last voiced block.</summary>
public sealed class VoiceActivityDetector : IDisposable
{
    readonly List<float> _heard = new();
    readonly Queue<SpeechSegment> _segments = new();
    readonly int _closingSilence;
    long _heardFrom, _next;
    long _speechFrom = -1, _speechTo;

    public VoiceActivityDetector(VadModelConfig config, float bufferSizeInSeconds)
    {
        if (!File.Exists(config.SileroVad.Model)) throw new FileNotFoundException("Model file not found", config.SileroVad.Model);
        _closingSilence = (int)(config.SileroVad.MinSilenceDuration * ToneCode.SampleRate);
    }

    public void AcceptWaveform(float[] samples)
    {
        _heard.AddRange(samples);
        var block = new float[ToneCode.BlockSamples];
        while (_heardFrom + _heard.Count - _next >= block.Length)
        {
            _heard.CopyTo((int)(_next - _heardFrom), block, 0, block.Length);
            _next += block.Length;
            if (ToneCode.Block(block) != null)
            {
                if (_speechFrom < 0) _speechFrom = _next - block.Length;
                _speechTo = _next;
            }
            else if (_speechFrom >= 0 && _next - _speechTo >= _closingSilence) Close();
        }
        // Only an open segment needs what was heard before the next block.
        var keep = _speechFrom >= 0 ? _speechFrom : _next;
        _heard.RemoveRange(0, (int)(keep - _heardFrom));
        _heardFrom = keep;
    }

    void Close()
    {
        var samples = _heard.GetRange((int)(_speechFrom - _heardFrom), (int)(_speechTo - _speechFrom)).ToArray();
        _segments.Enqueue(new SpeechSegment { Start = _speechFrom, Samples = samples });
        _speechFrom = -1;
    }

    public bool IsEmpty() => _segments.Count == 0;

    public SpeechSegment Front() => _segments.Peek();

    public void Pop() => _segments.Dequeue();

    public bool IsSpeechDetected() => _speechFrom >= 0;

    public void Flush()
    {
        if (_speechFrom >= 0) Close();
    }

    public void Dispose() { }
}
