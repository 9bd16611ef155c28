/*
 * Splits a byte stream into typed frames. Each frame is a header holding a type byte and a
 * little-endian uint32 payload length, followed by exactly that many payload bytes. The writer
 * checks the size cap, writes the header and payload, then flushes. The sync and async readers
 * read the header, reject unknown types and oversized lengths, then read the payload. The JSON
 * helpers sit on top: they turn a ProtocolEnvelope into a Json frame with the shared options and
 * back, and throw FrameException on any other frame type.
 */
using System.Buffers.Binary;

namespace ZallaVan.Protocol;

/// <summary>
/// Base type for the framing errors thrown here; FrameSizeException derives from it, so one catch
/// covers bad types and oversized lengths.
/// </summary>
public class FrameException(string message) : Exception(message);
/// <summary>
/// The message states the cap of FrameConstants.MaxPayloadBytes (1048576 bytes) that the writer
/// and both readers check.
/// </summary>
public sealed class FrameSizeException(uint declaredLength) : FrameException(
    $"Frame payload of {declaredLength} bytes exceeds the 1048576-byte cap.")
{
    public uint DeclaredLength { get; } = declaredLength;
}

/// <summary>
/// Payload is the array the readers allocate for the frame; a zero-length frame gets an empty
/// array, not null.
/// </summary>
public readonly record struct Frame(FrameType Type, Memory<byte> Payload)
{
    public ReadOnlySpan<byte> Span => Payload.Span;
}

public static class FrameWriter
{
    public static void WriteFrame(Stream output, FrameType type, ReadOnlySpan<byte> payload)
    {
        if (payload.Length > FrameConstants.MaxPayloadBytes)
        {
            throw new FrameSizeException((uint)payload.Length);
        }

        // Header layout: one type byte, then the payload length as a little-endian uint32; a
        // 300-byte payload gives 2C 01 00 00 after the type byte.
        Span<byte> header = stackalloc byte[FrameConstants.HeaderBytes];
        header[0] = (byte)type;
        BinaryPrimitives.WriteUInt32LittleEndian(header[1..], (uint)payload.Length);

        output.Write(header);
        output.Write(payload);
        // Flushing after each frame pushes any buffered bytes out, so the peer can read the whole
        // frame without waiting for later writes.
        output.Flush();
    }

    public static void WriteJsonEnvelope(Stream output, ProtocolEnvelope envelope)
    {
        var json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(envelope, ZallaVanJson.Options);
        WriteFrame(output, FrameType.Json, json);
    }
}

public static class FrameReader
{
    public static Frame ReadFrame(Stream input)
    {
        Span<byte> header = stackalloc byte[FrameConstants.HeaderBytes];
        // ReadExactly throws EndOfStreamException if the stream ends before the header is
        // complete, so a partial header is never parsed.
        input.ReadExactly(header);
        return ParseHeaderAndReadPayload(header, input);
    }

    public static async ValueTask<Frame> ReadFrameAsync(Stream input, CancellationToken ct = default)
    {
        // A heap array is used because a stackalloc span cannot be held across an await.
        var header = new byte[FrameConstants.HeaderBytes];
        await input.ReadExactlyAsync(header, ct).ConfigureAwait(false);

        var typeByte = header[0];
        if (typeByte != (byte)FrameType.Json && typeByte != (byte)FrameType.Heartbeat)
        {
            throw new FrameException($"Unknown frame type 0x{typeByte:X2}.");
        }

        var declaredLength = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(1));
        // Checked before allocating, so a length such as FF FF FF FF cannot request a 4 GB buffer,
        // and the cast to int below stays in range.
        if (declaredLength > FrameConstants.MaxPayloadBytes)
        {
            throw new FrameSizeException(declaredLength);
        }

        var payload = new byte[(int)declaredLength];
        // A zero-length frame needs no further read; the empty array becomes its payload.
        if (declaredLength > 0)
        {
            await input.ReadExactlyAsync(payload, ct).ConfigureAwait(false);
        }

        return new Frame((FrameType)typeByte, payload);
    }

    private static Frame ParseHeaderAndReadPayload(ReadOnlySpan<byte> header, Stream input)
    {
        byte typeByte = header[0];

        if (typeByte != (byte)FrameType.Json && typeByte != (byte)FrameType.Heartbeat)
        {
            throw new FrameException($"Unknown frame type 0x{typeByte:X2}.");
        }

        var declaredLength = BinaryPrimitives.ReadUInt32LittleEndian(header[1..]);
        if (declaredLength > FrameConstants.MaxPayloadBytes)
        {
            throw new FrameSizeException(declaredLength);
        }

        var payload = new byte[(int)declaredLength];
        if (declaredLength > 0)
        {
            input.ReadExactly(payload);
        }

        return new Frame((FrameType)typeByte, payload);
    }

    public static ProtocolEnvelope ReadJsonEnvelope(Stream input)
    {
        var frame = ReadFrame(input);
        if (frame.Type != FrameType.Json)
        {
            throw new FrameException($"Expected a JSON frame but got {frame.Type}.");
        }

        // Deserialize returns null when the payload is the JSON literal null, and that case is
        // reported as an empty envelope.
        return System.Text.Json.JsonSerializer.Deserialize<ProtocolEnvelope>(frame.Span, ZallaVanJson.Options)
               ?? throw new FrameException("Empty JSON envelope payload.");
    }

    public static async ValueTask<ProtocolEnvelope> ReadJsonEnvelopeAsync(Stream input, CancellationToken ct = default)
    {
        var frame = await ReadFrameAsync(input, ct).ConfigureAwait(false);
        if (frame.Type != FrameType.Json)
        {
            throw new FrameException($"Expected a JSON frame but got {frame.Type}.");
        }

        return System.Text.Json.JsonSerializer.Deserialize<ProtocolEnvelope>(frame.Span, ZallaVanJson.Options)
               ?? throw new FrameException("Empty JSON envelope payload.");
    }
}
