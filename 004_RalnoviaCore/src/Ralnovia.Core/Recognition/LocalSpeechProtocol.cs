namespace Ralnovia.Core.Recognition;

public sealed record LocalSpeechInitialize(int Version, string ModelDirectory, string[]? Hints = null);
public sealed record LocalSpeechReady(int Version, double LoadMilliseconds, double OnlineLoadMilliseconds = 0, double CorrectionLoadMilliseconds = 0);
public sealed record LocalSpeechStart(Guid Recording, string Language, string[]? Hints = null);
public sealed record LocalSpeechText(Guid Recording, string Text);
public sealed record LocalSpeechFrame(LocalSpeechPacket Kind, byte[] Payload);
