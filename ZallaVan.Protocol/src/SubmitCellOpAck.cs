namespace ZallaVan.Protocol;

/// <summary>
/// Ack for a SubmitCellOp action. Distinct from CommitReadyResponse — different frame kind,
/// so clients can't accidentally conflate "your op was accepted" with "your commit-ready ack".
/// </summary>
public sealed record SubmitCellOpAck(
    string RoomKey,
    string ClientOpId,
    bool Accepted,
    string? RejectReason,
    long AssignedSeq,
    long AuthoritativeLayoutVersion,
    bool WasDuplicate);
