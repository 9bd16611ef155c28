namespace ZallaVan.Protocol;

/// <summary>
/// The authoritative outcome of a CommitReady, broadcast to ALL participants in the room
/// (not just the writer). Every client needs to know if a commit was accepted, got queued,
/// or was rejected — followers need to react too, e.g. to release their input lock if a
/// queued commit eventually fires.
/// </summary>
public sealed record CommitReadyResponse(
    string RoomKey,
    string CommitId,
    CommitOutcome Outcome,
    long AuthoritativeLayoutVersion,
    long AuthoritativeSeq,
    string? UserSummary = null);
