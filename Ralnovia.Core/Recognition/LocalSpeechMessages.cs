/*
 * Defines the message records and the one-byte packet kinds for a local speech recognition
 * exchange, where each frame pairs a kind with a raw payload.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ralnovia.Core.Recognition;

public sealed record LocalSpeechInitialize(int Version, string ModelDirectory, string[]? Hints = null);
public sealed record LocalSpeechReady(int Version, double LoadMilliseconds, double OnlineLoadMilliseconds = 0, double CorrectionLoadMilliseconds = 0);
public sealed record LocalSpeechStart(Guid Recording, string Language, string[]? Hints = null);
public sealed record LocalSpeechText(Guid Recording, string Text);
public sealed record LocalSpeechFrame(LocalSpeechPacket Kind, byte[] Payload);

/// <summary>
/// The explicit numbers fix the byte sent for each kind, so kinds must keep their values.
/// </summary>
public enum LocalSpeechPacket : byte
{
    Initialize = 1,
    Ready = 2,
    Start = 3,
    Started = 4,
    Audio = 5,
    Finish = 6,
    Preview = 7,
    Final = 8,
    Error = 9,
    Cancel = 10,
    Canceled = 11,
}
