using ZallaVan.Protocol;

namespace ZallaVan.Service;

/// <summary>
/// A room's mutable state, owned by its <see cref="RoomActor"/> and rebuilt from the journal by
/// <see cref="RoomRecovery"/>. Only <see cref="ActiveEditors"/> is shared across threads, under
/// <see cref="EditorsGate"/>.
/// </summary>
public sealed class RoomState
{
    public RoomPhase Phase { get; set; } = RoomPhase.Idle;

    /// <summary>The swap in flight; set together with <see cref="Phase"/>.</summary>
    public SwapInfo? Swap { get; set; }

    /// <summary>Ops must carry layout 1 or more, so a new room starts at 1.</summary>
    public long CurrentLayoutVersion { get; set; } = 1;

    /// <summary>Seq already folded into the canonical file.</summary>
    public long BaseSnapshotSeq { get; set; }

    public long CurrentSeq { get; set; }

    public string BaseFileSha256 { get; set; } = string.Empty;

    /// <summary>The canonical file lags the journal: ops past the snapshot are not in it yet.</summary>
    public bool CanonicalFileStale => CurrentSeq > BaseSnapshotSeq;

    public bool Quarantined { get; set; }

    public object EditorsGate { get; } = new();

    /// <summary>Client instance id → display name.</summary>
    public Dictionary<string, string> ActiveEditors { get; } = new(StringComparer.Ordinal);

    /// <summary>Ops held while a shifting swap covers their sheet.</summary>
    public List<PendingOp> HeldOps { get; } = new();

    /// <summary>ClientOpId → the seq it was journaled under.</summary>
    public Dictionary<string, long> DedupByClientOpId { get; } = new(StringComparer.Ordinal);

    /// <summary>Journaled ops past the snapshot, in seq order.</summary>
    public List<CellEditOp> LiveOps { get; } = new();

    public List<LayoutShift> ShiftHistory { get; } = new();

    /// <summary>
    /// True when a shift committed after <paramref name="layoutVersion"/> touched
    /// <paramref name="sheetIndex"/> or an unknown sheet, so the op's addresses may be stale.
    /// </summary>
    public bool IsLayoutShiftedFor(long layoutVersion, int sheetIndex) =>
        ShiftHistory.Any(shift => shift.ToLayoutVersion > layoutVersion
            && (shift.AffectedSheetIndex is null || shift.AffectedSheetIndex == sheetIndex));

    public void DropDedupAtOrBelow(long seq)
    {
        foreach (var key in DedupByClientOpId.Where(pair => pair.Value <= seq).Select(pair => pair.Key).ToList())
            DedupByClientOpId.Remove(key);
    }

    public void DropOpsAtOrBelow(long seq) => LiveOps.RemoveAll(op => op.Seq <= seq);
}

/// <summary>
/// The swap a room is running: the accepted request, the metadata to restore on abort, and the
/// progress flags the swap callbacks read.
/// </summary>
public sealed class SwapInfo
{
    public required string CommitId { get; init; }
    public required CommitReadyRequest Request { get; init; }
    public long OldLayoutVersion { get; init; }
    public string OldBaseFileSha256 { get; init; } = string.Empty;
    public DateTimeOffset StartedAt { get; init; }

    /// <summary>Set once the swap job has been handed out, so it never runs twice.</summary>
    public bool JobDequeued { get; set; }

    public CommitIntent? Intent { get; set; }

    /// <summary>Set only after <see cref="Intent"/> is durable in the journal.</summary>
    public bool IntentFsynced { get; set; }
}

/// <summary>An op held during a shifting swap, with what is needed to submit it again.</summary>
public sealed record PendingOp(
    SubmitCellOpRequest Request,
    string AuthorUserSid,
    string AuthorDisplayName,
    string? CorrelationId);
