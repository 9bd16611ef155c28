namespace ZallaVan.Protocol;

/// <summary>
/// Sent after the client has written staged.xlsx to local disk and computed its SHA256.
/// Hash is the cross-machine sanity check — two clients with different working trees
/// would produce mismatched hashes here and get rejected before the leader's
/// "fingerprint mismatch" logs.
/// </summary>
public sealed record CommitReadyRequest(
    string RoomKey,
    string ClientInstanceId,
    string CommitId,
    long BaseLayoutVersion,
    long SnapshotSeq,
    string StagedFileSha256,
    bool IsCheckpoint,
    bool ShiftsCells,
    int? AffectedSheetIndex);
