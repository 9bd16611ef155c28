/*
 * Writes and recognises heartbeat frames, whose payload is exactly one byte: 0x01 for ping or 0x02
 * for pong. Writing goes through FrameWriter, and reading checks the frame's type, length and
 * byte.
 */
using System;
using System.IO;

namespace ZallaVan.Protocol;

/// <summary>
/// Ping / pong heartbeat pair. The payload is a single sub-byte
/// distinguishing ping (0x01) from pong (0x02).
/// </summary>
public static class Heartbeat
{
    public const byte PingByte = 0x01;
    public const byte PongByte = 0x02;

    public static void WritePing(Stream output) => WriteSubByte(output, PingByte);
    public static void WritePong(Stream output) => WriteSubByte(output, PongByte);

    public static bool IsPing(in Frame frame) => Matches(frame, PingByte);
    public static bool IsPong(in Frame frame) => Matches(frame, PongByte);

    public static void Validate(in Frame frame)
    {
        // Throws FrameException for a frame of another type, an empty or longer payload, or any
        // other byte value.
        if (!IsPing(frame) && !IsPong(frame))
            throw new FrameException(
                $"Invalid heartbeat frame (type={frame.Type}, length={frame.Payload.Length}).");
    }

    private static void WriteSubByte(Stream output, byte value)
    {
        Span<byte> payload = stackalloc byte[] { value };
        FrameWriter.WriteFrame(output, FrameType.Heartbeat, payload);
    }

    /// <summary>
    /// The length check runs before the index, so an empty payload returns false instead of
    /// throwing.
    /// </summary>
    private static bool Matches(in Frame frame, byte subByte)
        => frame.Type == FrameType.Heartbeat
        && frame.Payload.Length == 1
        && frame.Payload.Span[0] == subByte;
}
