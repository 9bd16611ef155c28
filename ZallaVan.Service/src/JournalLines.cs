using ZallaVan.Protocol;

namespace ZallaVan.Service;

/// Everything the journal line contributes to the replay (it IS the op,
/// expressed as a line).
public sealed record OpJournalLine(string Type, CellEditOp EditOp) : IJournalLine
{
    /// <summary>
    /// The "op" type tag marks this line as an edit to replay rather than commit bookkeeping.
    /// </summary>
    public static OpJournalLine For(CellEditOp editOp) => new(JournalTypes.Op, editOp);
}

/// <summary>
/// Commit intent: the commit id, the new base file hash, the new layout
/// version and the commit sequence, plus for shifted writes the affected
/// worksheet. Recovery matches an on-disk file against this pre-commit intent.
/// </summary>
public sealed record CommitIntent(
    string CommitId,
    string NewBaseSha256,
    long NewLayoutVersion,
    long CommitSeq,
    /// <summary>True for row/column shifts — recovery then authorizes the old
    /// and new base hashes (with a quarantine) instead of one pair the file
    /// can never match.</summary>
    bool ShiftsCells = false,
    /// <summary>The single worksheet a shifted write touched; null for
    /// structural or unknown writes so recovery keeps every sheet quarantined.</summary>
    int? AffectedSheetIndex = null);

/// <summary>
/// Each Type string is the discriminator that tells these records apart in the journal, so changing
/// one leaves older journals unreadable.
/// </summary>
public sealed record CommitIntentJournalLine(string Type, CommitIntent Intent)
    : IJournalLine
{
    public static CommitIntentJournalLine For(CommitIntent intent) => new(JournalTypes.CommitIntent, intent);
}

/// <summary>Cancels a commit intent; written only after the publish definitely failed.</summary>
public sealed record CommitAbortedJournalLine(string Type, string CommitId)
    : IJournalLine
{
    /// <summary>
    /// An abort carries only the commit id, which is matched against an earlier commit_intent line.
    /// </summary>
    public static CommitAbortedJournalLine For(string commitId) => new(JournalTypes.CommitAborted, commitId);
}

/// <summary>
/// CanonicalFileStale and ShiftHistory go together with the base hash and layout version when a
/// room's state is rebuilt from this header.
/// </summary>
public sealed record RoomHeaderJournalLine(
    string Type,
    long CurrentLayoutVersion,
    long BaseSnapshotSeq,
    string BaseFileSha256,
    bool CanonicalFileStale,
    IReadOnlyList<LayoutShift>? ShiftHistory = null) : IJournalLine
{
    public static RoomHeaderJournalLine For(
        long currentLayoutVersion, long baseSnapshotSeq,
        string baseFileSha256, bool canonicalFileStale,
        IReadOnlyList<LayoutShift>? shiftHistory = null)
        => new(JournalTypes.Header, currentLayoutVersion, baseSnapshotSeq,
               baseFileSha256, canonicalFileStale, shiftHistory);
}
