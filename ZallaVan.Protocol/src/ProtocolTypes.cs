/*
 * Defines the shared wire contracts for a room-based editing protocol: event and error records,
 * frame header sizes and frame types, commit outcomes, sheet bounds, and string constants for
 * error codes, reject reasons and method names. Each string constant uses nameof, so its value is
 * exactly its identifier.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZallaVan.Protocol;

public sealed record CommitCompletedEvent(
    string RoomKey,
    long NewLayoutVersion,
    long NewBaseSnapshotSeq,
    long CurrentSeq,
    string NewBaseFileSha256,
    bool ForceReloadAllPeers,
    int ActiveEditorCount,
    string? AuthorClientId = null);

public sealed record ErrorNotice(
    string RoomKey,
    string Code,
    string Message,
    bool RequiresRecoverySave);

public static class FrameConstants
{
    /// <summary>
    /// One byte, sized to hold a FrameType, followed by four more bytes, giving a five-byte header.
    /// </summary>
    public const int HeaderBytes = 1 + 4;
    /// <summary>
    /// 1024 * 1024 caps the payload at 1,048,576 bytes.
    /// </summary>
    public const int MaxPayloadBytes = 1024 * 1024;
}

/// <summary>
/// Members have explicit byte values, so changing a number changes what the other end reads.
/// </summary>
public enum FrameType : byte
{
    Json = 1,
    Heartbeat = 3
}

/// <summary>
/// Outcomes travel as their names, like CellValueKind, so both ends agree by name.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<CommitOutcome>))]
public enum CommitOutcome
{
    /// <summary>
    /// The converter writes the member name, so renaming a member changes the JSON, but reordering
    /// does not.
    /// </summary>
    Accepted,
    Superseded,
    Conflict,
    ValidationFailed,
    AccessDenied,
    Busy,
    Saved,
    Saving,
    Swapping,
    Restartable,
    ConfirmedNoEffect,
    InvalidRequest,
    NeedsRecovery,
    Rejected,
    RollbackToGeneration
}

public static class ExcelBounds
{
    /// <summary>
    /// 1,048,576 rows and 16,384 columns match Excel's worksheet limits.
    /// </summary>
    public const int MaxRows = 1048576;
    public const int MaxColumns = 16384;
    public const int MaxUpdatesPerOp = 10_000;
}

public static class ErrorCodes
{
    public const string NotEnabled = nameof(NotEnabled);
    public const string ShareCachingEnabled = nameof(ShareCachingEnabled);
    public const string ReadOnlyFallback = nameof(ReadOnlyFallback);
    public const string AccessDenied = nameof(AccessDenied);
    public const string JournalFull = nameof(JournalFull);
    public const string RateLimited = nameof(RateLimited);
    public const string LicenseLimitReached = nameof(LicenseLimitReached);
    public const string LicenseExpired = nameof(LicenseExpired);
}

public static class RejectReasons
{
    public const string LayoutShifted = nameof(LayoutShifted);
    /// <summary>
    /// AccessDenied and JournalFull hold the same strings as their ErrorCodes counterparts, so they
    /// compare equal.
    /// </summary>
    public const string AccessDenied = nameof(AccessDenied);
    public const string JournalFull = nameof(JournalFull);
}

public static class Methods
{
    public const string JoinRoom = nameof(JoinRoom);
    public const string ClientReady = nameof(ClientReady);
    public const string LeaveRoom = nameof(LeaveRoom);
    public const string CatchUp = nameof(CatchUp);
    public const string RoomPresence = nameof(RoomPresence);
    public const string SubmitCellOp = nameof(SubmitCellOp);
    public const string CommitReady = nameof(CommitReady);
    public const string CommitCompleted = nameof(CommitCompleted);
    public const string Error = nameof(Error);
}
