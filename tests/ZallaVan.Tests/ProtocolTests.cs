/*
 * Round-trips the wire protocol through memory streams. `FrameWriter` and `Heartbeat` write frames
 * that `FrameReader` reads back, both sync and async. Frame size and type limits are enforced on
 * write and read, and envelopes, cell values, cell updates, ops and requests each validate their
 * own rules.
 */
using System.Buffers.Binary;
using System.Text.Json;
using ZallaVan.Protocol;

namespace ZallaVan.Tests;

public class ProtocolTests
{
    /// <summary>
    /// Builds a request for "room-1" from "client-1" with op id "op-1", passing 1 for both numeric
    /// fields, with the given updates.
    /// </summary>
    private static SubmitCellOpRequest Request(params CellUpdate[] updates) =>
        new("room-1", "client-1", "op-1", 1, 1, updates);

    [Fact]
    public async Task Envelope_written_by_FrameWriter_reads_back_sync_and_async()
    {
        var sent = ProtocolEnvelope.Create(Methods.SubmitCellOp,
            Request(new CellUpdate(2, 3, Value: CellValue.Boolean(true)), new CellUpdate(4, 5, Formula2: "=A1*2")));
        using var stream = new MemoryStream();
        FrameWriter.WriteJsonEnvelope(stream, sent);
        // Two frames are written back to back. The sync read must consume exactly one, so the
        // async read gets the second from the same stream.
        FrameWriter.WriteJsonEnvelope(stream, sent);
        stream.Position = 0;

        var first = FrameReader.ReadJsonEnvelope(stream);
        var second = await FrameReader.ReadJsonEnvelopeAsync(stream);

        foreach (var received in new[] { first, second })
        {
            received.Validate();
            Assert.Equal(sent.CorrelationId, received.CorrelationId);
            var request = received.ReadPayload<SubmitCellOpRequest>()!;
            Assert.True(request.IsValid(out _));
            Assert.Equal(CellValueKind.Bool, request.Updates[0].Value!.Kind);
            Assert.Equal("=A1*2", request.Updates[1].Formula2);
        }
        // The value kind is serialized by name, not by number.
        Assert.Contains("\"Bool\"", JsonSerializer.Serialize(sent.Payload));
    }

    [Fact]
    public async Task Heartbeat_frames_read_back_through_FrameReader()
    {
        using var stream = new MemoryStream();
        Heartbeat.WritePing(stream);
        Heartbeat.WritePong(stream);
        stream.Position = 0;

        var ping = FrameReader.ReadFrame(stream);
        var pong = await FrameReader.ReadFrameAsync(stream);

        Assert.True(Heartbeat.IsPing(ping));
        Assert.True(Heartbeat.IsPong(pong));
        Heartbeat.Validate(pong);
        // A ping byte inside a Json-type frame fails heartbeat validation, so the frame type must
        // match as well as the byte.
        Assert.Throws<FrameException>(() => Heartbeat.Validate(new Frame(FrameType.Json, new byte[] { Heartbeat.PingByte })));
    }

    [Fact]
    public async Task Frames_over_the_cap_or_of_unknown_type_are_refused()
    {
        using var output = new MemoryStream();
        Assert.Throws<FrameSizeException>(() => FrameWriter.WriteFrame(output, FrameType.Json, new byte[FrameConstants.MaxPayloadBytes + 1]));
        // The oversize write throws before anything reaches the stream.
        Assert.Equal(0, output.Length);

        // Builds only a header, made of the type byte and a little-endian 32-bit length, with no
        // payload after it.
        static MemoryStream Header(byte type, uint length)
        {
            var header = new byte[FrameConstants.HeaderBytes];
            header[0] = type;
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(1), length);
            return new MemoryStream(header);
        }

        // The declared length 1048577 is refused from the header alone, and the exception reports
        // it. Type 2 with length 0 is refused as an unknown type, both sync and async.
        var tooLarge = Assert.Throws<FrameSizeException>(() => FrameReader.ReadFrame(Header(1, 1048577)));
        Assert.Equal(1048577u, tooLarge.DeclaredLength);
        await Assert.ThrowsAsync<FrameSizeException>(() => FrameReader.ReadFrameAsync(Header(1, 1048577)).AsTask());
        Assert.Throws<FrameException>(() => FrameReader.ReadFrame(Header(2, 0)));
        await Assert.ThrowsAsync<FrameException>(() => FrameReader.ReadFrameAsync(Header(2, 0)).AsTask());
        // A heartbeat frame is a valid frame but not an envelope.
        using var heartbeat = new MemoryStream();
        Heartbeat.WritePing(heartbeat);
        heartbeat.Position = 0;
        Assert.Throws<FrameException>(() => FrameReader.ReadJsonEnvelope(heartbeat));
    }

    [Fact]
    public void Envelope_Validate_enforces_version_ids_and_exclusive_payload()
    {
        var payload = JsonSerializer.SerializeToElement(new { a = 1 });
        var error = new ProtocolError("RateLimited", "slow down");
        // This error is not retryable, and an envelope that carries only an error passes
        // validation.
        Assert.False(error.IsRetryable);
        ProtocolEnvelope.CreateError(Methods.Error, error).Validate();
        // Refused in order: version 2, a blank correlation id, an empty method, and a payload
        // together with an error.
        var bad = new[]
        {
            new ProtocolEnvelope(2, "c", Methods.JoinRoom),
            new ProtocolEnvelope(1, " ", Methods.JoinRoom),
            new ProtocolEnvelope(1, "c", ""),
            new ProtocolEnvelope(1, "c", Methods.JoinRoom, payload, error),
        };
        foreach (var envelope in bad)
            Assert.Throws<ProtocolException>(envelope.Validate);
    }

    [Fact]
    public void CommitOutcome_travels_by_name()
    {
        // With `ZallaVanJson.Options`, the outcome is written as "Swapping" and read back from
        // that name.
        var json = JsonSerializer.Serialize(new CommitReadyResponse("r", "c", CommitOutcome.Swapping, 2, 7), ZallaVanJson.Options);
        Assert.Contains("\"Swapping\"", json);
        Assert.Equal(CommitOutcome.Swapping, JsonSerializer.Deserialize<CommitReadyResponse>(json, ZallaVanJson.Options)!.Outcome);
    }

    /// <summary>
    /// Invalid values: a NaN or infinite number, a String kind with no text (empty text is fine), a
    /// blank error literal, a Null kind carrying a bool, a Bool kind that also carries a number,
    /// and an undefined kind.
    /// </summary>
    public static TheoryData<CellValue, bool> CellValues => new()
    {
        { CellValue.Null(), true },
        { CellValue.Number(1.5), true },
        { CellValue.Number(double.NaN), false },
        { CellValue.Number(double.PositiveInfinity), false },
        { CellValue.Text(""), true },
        { new CellValue(CellValueKind.String), false },
        { CellValue.ErrorLiteral("#N/A"), true },
        { CellValue.ErrorLiteral(" "), false },
        { CellValue.Boolean(false), true },
        { new CellValue(CellValueKind.Null, BoolValue: true), false },
        { new CellValue(CellValueKind.Bool, NumberValue: 1, BoolValue: true), false },
        { new CellValue((CellValueKind)42), false },
    };

    [Theory, MemberData(nameof(CellValues))]
    public void CellValue_validation(CellValue value, bool valid)
    {
        // The error out-parameter is null exactly when the value is valid.
        Assert.Equal(valid, value.IsValid(out var error));
        Assert.Equal(valid, error is null);
    }

    /// <summary>
    /// Row and column are valid from 1 up to and including the Excel maxima. A blank formula or a
    /// NaN value makes an update invalid.
    /// </summary>
    public static TheoryData<CellUpdate, bool> CellUpdates => new()
    {
        { new CellUpdate(1, 1), true },
        { new CellUpdate(ExcelBounds.MaxRows, ExcelBounds.MaxColumns), true },
        { new CellUpdate(0, 1), false },
        { new CellUpdate(ExcelBounds.MaxRows + 1, 1), false },
        { new CellUpdate(1, ExcelBounds.MaxColumns + 1), false },
        { new CellUpdate(1, 1, Formula2: "  "), false },
        { new CellUpdate(1, 1, Value: CellValue.Number(double.NaN)), false },
    };

    [Theory, MemberData(nameof(CellUpdates))]
    public void CellUpdate_validation(CellUpdate update, bool valid) => Assert.Equal(valid, update.IsValid(out _));

    [Fact]
    public void Op_and_request_validation_stop_at_the_first_broken_rule()
    {
        var ok = new CellUpdate(1, 1, Value: CellValue.Number(1));
        var op = new CellEditOp(1, 1, "room", "op", "sid", "name", "client", DateTimeOffset.UtcNow, 1, [ok]);
        Assert.True(op.IsValid(out _));
        Assert.False((op with { Seq = 0 }).IsValid(out _));
        Assert.False((op with { LayoutVersion = 0 }).IsValid(out _));
        Assert.False((op with { SheetIndex = 0 }).IsValid(out _));
        Assert.False((op with { Updates = [] }).IsValid(out _));
        Assert.False((op with { Updates = [ok, new CellUpdate(0, 1)] }).IsValid(out var opError));
        // The op's error names the bad update ("Row 0"), not just the list.
        Assert.Contains("Row 0", opError);

        Assert.True(Request(ok).IsValid(out _));
        // 10,000 updates is the largest request accepted; 10,001 is refused.
        Assert.True(Request(Enumerable.Repeat(ok, 10_000).ToArray()).IsValid(out _));
        var broken = new[]
        {
            Request(ok) with { RoomKey = " " },
            Request(ok) with { ClientInstanceId = "" },
            Request(ok) with { ClientOpId = "" },
            Request(ok) with { LayoutVersion = 0 },
            Request(ok) with { SheetIndex = 0 },
            Request(),
            Request(Enumerable.Repeat(ok, 10_001).ToArray()),
            Request(ok, null!),
            Request(new CellUpdate(1, 1, Value: CellValue.ErrorLiteral(""))),
        };
        // Every broken request must report a non-null error message, not only return false.
        foreach (var request in broken)
        {
            Assert.False(request.IsValid(out var error));
            Assert.NotNull(error);
        }
    }
}
