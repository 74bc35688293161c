/*
 * Frames messages on a stream as a 5-byte header (one kind byte, then a little-endian 32-bit
 * payload length) followed by the payload, capped at 1 MiB. ReadAsync and WriteAsync apply the
 * same kind and length checks, so a frame written here passes the reader's checks. Json and
 * WriteJsonAsync carry UTF-8 JSON payloads. The Pcm pair converts 16-bit audio samples to and from
 * raw payload bytes.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ralnovia.Core.Recognition;

public sealed record LocalSpeechFinal(Guid Recording, string Text, double AudioSeconds, double OnlineMilliseconds, double CorrectionMilliseconds, int CorrectionsAccepted, int CorrectionsRejected, int LongUtterancesSkipped, int CorrectionFailures, double FinalizeMilliseconds = 0);
public sealed record LocalSpeechError(string Code);

public static class LocalSpeechProtocol
{
    public const int Version = 1;
    public const int MaximumPayloadBytes = 1024 * 1024;
    public const int MaximumAudioSamples = 16000;
    public const string PipePrefix = "ralnovia-local-";

    /// <summary>
    /// Valid only when the prefix is followed by a GUID in "N" format, meaning exactly 32 hex
    /// digits with no hyphens or braces.
    /// </summary>
    public static bool IsValidPipeName(string name)
        => name.StartsWith(PipePrefix, StringComparison.Ordinal) && Guid.TryParseExact(name[PipePrefix.Length..], "N", out _);

    public static async Task<LocalSpeechFrame> ReadAsync(this Stream stream, CancellationToken cancellation = default)
    {
        var header = new byte[5];
        // ReadExactlyAsync throws if the stream ends before all five header bytes arrive.
        await stream.ReadExactlyAsync(header, cancellation).ConfigureAwait(false);
        var kind = (LocalSpeechPacket)header[0];
        var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(1));
        // Unknown kinds and negative or oversized lengths are rejected before the payload buffer
        // is allocated.
        if (!Enum.IsDefined(kind) || length is < 0 or > MaximumPayloadBytes) throw new InvalidDataException("Invalid local speech frame");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, cancellation).ConfigureAwait(false);
        return new(kind, payload);
    }

    public static async Task WriteAsync(this Stream stream, LocalSpeechPacket kind, byte[] payload, CancellationToken cancellation = default)
    {
        // Applies the reader's limits on the sending side.
        if (!Enum.IsDefined(kind) || payload.Length > MaximumPayloadBytes) throw new InvalidDataException("Invalid local speech frame");
        var header = new byte[5];
        header[0] = (byte)kind;
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(1), payload.Length);
        await stream.WriteAsync(header, cancellation).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellation).ConfigureAwait(false);
    }

    public static Task WriteJsonAsync<T>(this Stream stream, LocalSpeechPacket kind, T message, CancellationToken cancellation = default)
        => WriteAsync(stream, kind, JsonSerializer.SerializeToUtf8Bytes(message), cancellation);
    /// <summary>
    /// A payload that deserializes to null, such as the JSON literal null, throws instead of
    /// returning null.
    /// </summary>
    public static T Json<T>(this LocalSpeechFrame frame) where T : class => JsonSerializer.Deserialize<T>(frame.Payload) ?? throw new InvalidDataException("Missing local speech message");
    public static byte[] Pcm(short[] samples, int count)
    {
        // 16000 samples at 2 bytes each gives at most 32000 bytes, the same limit the decoding
        // overload enforces.
        if (count < 0 || count > samples.Length || count > MaximumAudioSamples) throw new InvalidDataException("Invalid PCM frame length");
        // BlockCopy copies the samples' memory as it is, which matches the little-endian wire
        // order only on little-endian hosts.
        if (!BitConverter.IsLittleEndian) throw new PlatformNotSupportedException();
        var bytes = new byte[count * 2];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        return bytes;
    }
    public static short[] Pcm(LocalSpeechFrame frame)
    {
        // An odd byte count cannot hold whole 16-bit samples.
        if (frame.Kind != LocalSpeechPacket.Audio || frame.Payload.Length % 2 != 0 || frame.Payload.Length > 32000) throw new InvalidDataException("Invalid PCM frame");
        if (!BitConverter.IsLittleEndian) throw new PlatformNotSupportedException();
        var samples = new short[frame.Payload.Length / 2];
        Buffer.BlockCopy(frame.Payload, 0, samples, 0, frame.Payload.Length);
        return samples;
    }
}
