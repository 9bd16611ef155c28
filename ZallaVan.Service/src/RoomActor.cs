using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using ZallaVan.Protocol;

namespace ZallaVan.Service;

public enum RoomPhase { Idle, Swapping }

/// <summary>
/// The per-room orchestrator (DESIGN.md s.5.1): owns the room's state machine (s.5.2), journal,
/// dedup table, held-op queue, layout-shift metadata, and editor presence. A lock guards editor
/// presence; the room mutex lives in the host.
/// </summary>
public sealed class RoomActor : ISwapCallbacks
{
    private readonly string _roomKey;
    private readonly RoomJournal _journal;
    private readonly IFileStore _files;
    private readonly ServiceConfig _config;
    private readonly TimeProvider _clock;
    private readonly RoomState _state;

    private RoomActor(string roomKey, RoomJournal journal, IFileStore files, ServiceConfig config, TimeProvider clock, RoomState state)
    {
        _roomKey = roomKey;
        _journal = journal;
        _files = files;
        _config = config;
        _clock = clock;
        _state = state;
    }

    public string RoomKey => _roomKey;
    public RoomPhase Phase => _state.Phase;
    public long CurrentLayoutVersion => _state.CurrentLayoutVersion;
    public long BaseSnapshotSeq => _state.BaseSnapshotSeq;
    public long CurrentSeq => _state.CurrentSeq;
    public string BaseFileSha256 => _state.BaseFileSha256;
    public bool CanonicalFileStale => _state.CanonicalFileStale;
    public bool Quarantined => _state.Quarantined;
    /// <summary>
    /// Counts connected editors under the presence lock, so it can be read outside the room mutex
    /// while presence changes.
    /// </summary>
    public int ActiveEditorCount { get { lock (_state.EditorsGate) return _state.ActiveEditors.Count; } }
    public int HeldOpCount => _state.HeldOps.Count;
    public int DedupCount => _state.DedupByClientOpId.Count;
    public long JournalBytes => _journal.CurrentBytes;

    /// <summary>
    /// Matches only while a swap is in flight, so a finished or aborted commit with the same id no
    /// longer counts as swapping.
    /// </summary>
    public bool IsSwappingCommit(string commitId) => _state.Phase == RoomPhase.Swapping && _state.Swap?.CommitId == commitId;

    /// <summary>
    /// True once the swap has run for at least SwapTimeoutSeconds; at exactly the limit it already
    /// counts as timed out.
    /// </summary>
    public bool IsSwapTimedOut() =>
        _state.Phase == RoomPhase.Swapping
        && _state.Swap is { } swap
        && _clock.GetUtcNow() - swap.StartedAt >= TimeSpan.FromSeconds(_config.SwapTimeoutSeconds);

    /// <summary>Creates a brand-new room: empty dedup/ops, layout 1, and a ROOM journal header.</summary>
    public static RoomActor CreateNew(string roomKey, RoomJournal journal, IFileStore files, ServiceConfig? config = null, TimeProvider? clock = null)
    {
        // A new room writes its ROOM header first, so any bytes already in the journal would end
        // up ahead of that header.
        if (journal.CurrentBytes > 0)
            throw new InvalidOperationException("CreateNew requires an empty journal.");
        // An unresolved quarantine artifact blocks a fresh room, so it can't sit unnoticed beside
        // a new journal.
        if (RoomJournal.HasQuarantineArtifact(journal.Path))
            throw new InvalidOperationException("CreateNew refused: room has an unresolved quarantined journal.");
        var cfg = (config ?? ServiceConfig.Default).Validate();
        var actor = new RoomActor(roomKey, journal, files, cfg, clock ?? TimeProvider.System, new RoomState());
        // With no canonical file yet, the base hash is empty and the header records it that way.
        var baseSha = File.Exists(files.CanonicalPath) ? files.ComputeSha256(files.CanonicalPath) : string.Empty;
        actor._state.BaseFileSha256 = baseSha;
        // The header is always the first line, at layout 1 and snapshot seq 0, with no chained
        // shift history.
        journal.Append(RoomHeaderJournalLine.For(actor._state.CurrentLayoutVersion, 0, baseSha, canonicalFileStale: false));
        return actor;
    }

    /// <summary>Wraps existing recovered state (used by the recovery worker).</summary>
    public static RoomActor Restore(string roomKey, RoomState state, RoomJournal journal, IFileStore files, ServiceConfig? config = null, TimeProvider? clock = null)
    {
        // If ops were lost to the tail-trim, the next seq must continue past the deleted values.
        if (state.CurrentSeq < state.BaseSnapshotSeq)
            state.CurrentSeq = state.BaseSnapshotSeq;
        // Config is validated on restore as well, so a recovered room runs under the same limits
        // as a new one.
        var cfg = (config ?? ServiceConfig.Default).Validate();
        return new RoomActor(roomKey, journal, files, cfg, clock ?? TimeProvider.System, state);
    }

    public bool CanAcceptClient(string clientInstanceId)
    {
        lock (_state.EditorsGate)
        {
            // A client already present may always rejoin, even when the room is full; only new ids
            // count against MaxClientsPerRoom.
            return _state.ActiveEditors.ContainsKey(clientInstanceId)
                || _state.ActiveEditors.Count < _config.MaxClientsPerRoom;
        }
    }

    /// <summary>Builds the JoinRoom response for the room's current state and presence.</summary>
    public JoinRoomResponse Join()
    {
        var editors = ActiveEditorsSnapshot();
        return new JoinRoomResponse(
            _roomKey,
            _state.CurrentLayoutVersion,
            _state.BaseSnapshotSeq,
            _state.BaseFileSha256,
            _state.CurrentLayoutVersion,
            _state.CurrentSeq,
            editors.Count,
            _state.CanonicalFileStale,
            _state.CanonicalFileStale,
            null,
            editors);
    }

    /// <summary>Registers presence for a connected editor under its display name.</summary>
    public PresenceResult ClientReady(string clientInstanceId, string userName)
    {
        lock (_state.EditorsGate)
        {
            // Assigning by key makes a repeated ready idempotent and lets it replace the display
            // name without adding a second entry.
            _state.ActiveEditors[clientInstanceId] = userName;
        }
        return new PresenceResult(PresenceSnapshot(), false, false);
    }

    public PresenceResult ClientLeft(string clientInstanceId)
    {
        bool nowZero;
        lock (_state.EditorsGate)
        {
            _state.ActiveEditors.Remove(clientInstanceId);
            nowZero = _state.ActiveEditors.Count == 0;
        }
        // The room is flagged for eviction only when the last editor leaves and the canonical file is
        // current and not quarantined.
        var roomEvicted = nowZero && !_state.CanonicalFileStale && !_state.Quarantined;
        return new PresenceResult(PresenceSnapshot(), nowZero, roomEvicted);
    }

    private RoomPresenceEvent PresenceSnapshot()
    {
        // The count is taken from the same snapshot as the list, so the two always agree.
        var editors = ActiveEditorsSnapshot();
        return new(_roomKey, editors.Count, editors);
    }

    private IReadOnlyList<ActiveEditor> ActiveEditorsSnapshot()
    {
        // Ordering by name ignoring case, then by id, gives every client the same list even when
        // two editors share a display name.
        lock (_state.EditorsGate)
            return _state.ActiveEditors
                .Select(pair => new ActiveEditor(pair.Key, pair.Value))
                .OrderBy(editor => editor.UserName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(editor => editor.ClientInstanceId, StringComparer.Ordinal)
                .ToArray();
    }

    // ---- Cell ops (section 6) -------------------------------------------------------------

    /// <summary>
    /// Accepts ops from the verified transport identity. Persistence runs before dedup commit and
    /// in-memory acceptance; broadcast occurs after the caller's room mutex is released.
    /// </summary>
    public OpDecision SubmitCellOp(SubmitCellOpRequest request, string authorUserSid, string authorDisplayName, string? correlationId = null)
    {
        if (request is null)
            throw new ProtocolException("SubmitCellOpRequest is required.");
        if (!string.Equals(request.RoomKey, _roomKey, StringComparison.Ordinal))
            throw new ProtocolException($"SubmitCellOp for wrong room {request.RoomKey} (expected {_roomKey}).");
        if (!request.IsValid(out var why))
            throw new ProtocolException("Invalid SubmitCellOpRequest: " + why);
        // Quarantine is checked before dedup, so even a duplicate of an acked op gets AccessDenied
        // instead of a re-ack.
        if (_state.Quarantined)
            return OpDecision.Reject(request, "AccessDenied", _state.CurrentLayoutVersion);

        // Duplicate ClientOpId → re-ack with the original sequence (section 6.1).
        if (_state.DedupByClientOpId.TryGetValue(request.ClientOpId, out var originalSeq))
            return new OpDecision(new SubmitCellOpAck(_roomKey, request.ClientOpId, true, null, originalSeq, _state.CurrentLayoutVersion, true), null, false);
        // A ClientOpId that is already held returns no ack here; the later release of the held
        // queue answers it, so it is never answered twice.
        if (_state.HeldOps.Any(h => h.Request.ClientOpId == request.ClientOpId))
            return new OpDecision(null, null, true); // already in the held queue; holder owns the ack

        // Layout version mismatch on a shifted sheet → reject.
        if (_state.IsLayoutShiftedFor(request.LayoutVersion, request.SheetIndex))
            return OpDecision.Reject(request, "LayoutShifted", _state.CurrentLayoutVersion);

        // The seq is only reserved here; CurrentSeq moves only after the journal append succeeds,
        // so a reject or hold leaves no gap.
        var op = new CellEditOp(
            _state.CurrentSeq + 1, request.LayoutVersion, _roomKey, request.ClientOpId,
            authorUserSid, authorDisplayName, request.ClientInstanceId, _clock.GetUtcNow(),
            request.SheetIndex, request.Updates);

        // The op must fit one outbound frame, both as a live op and inside a catch-up page.
        if (ExceedsOutboundFrameCap(op))
            throw new ProtocolException(
                "CellEditOp exceeds the maximum 1 MiB wire-frame budget once server metadata is attached.");

        // Swapping phase: ops for the sheet being shifted are held; everything else flows (s.6.3).
        if (_state.Phase == RoomPhase.Swapping && _state.Swap is { } swap && HoldsSheet(swap, request.SheetIndex))
        {
            _state.HeldOps.Add(new PendingOp(request, authorUserSid, authorDisplayName, correlationId));
            return new OpDecision(null, null, true);
        }

        var line = OpJournalLine.For(op);
        // A full journal rejects the op before anything is written or recorded for dedup, so the
        // client may resend the same ClientOpId later.
        if (_journal.WouldExceedCap(line))
            return OpDecision.Reject(request, "JournalFull", _state.CurrentLayoutVersion);

        try { _journal.Append(line); }
        catch
        {
            // An UNSURE persistence outcome (the line may have landed before an fsync failure)
            // ends the room's write capability rather than risking an unjournaled ack.
            _state.Quarantined = true;
            throw;
        }

        // Seq, dedup and live ops change only after a durable append, so every ack has a journal
        // line behind it.
        _state.CurrentSeq = op.Seq;
        _state.DedupByClientOpId[request.ClientOpId] = op.Seq;
        _state.LiveOps.Add(op);
        return new OpDecision(new SubmitCellOpAck(_roomKey, request.ClientOpId, true, null, op.Seq, _state.CurrentLayoutVersion, false), op, false);
    }

    /// <summary>
    /// Whether this op, wrapped the way the wire will carry it, exceeds one outbound frame —
    /// as a live op or as the single op of a catch-up page.
    /// </summary>
    private bool ExceedsOutboundFrameCap(CellEditOp op)
    {
        const long Limit = FrameConstants.MaxPayloadBytes;
        // Limit is 1 MiB, that is 1,048,576 bytes, measured on the fully enveloped UTF-8 JSON and
        // not on the bare op.
        if (System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(ProtocolEnvelope.Create("SubmitCellOp", op), ZallaVanJson.Options).Length > Limit)
            return true;
        // Catch-up page carrying this op alone.
        var page = new CatchUpResponse(_roomKey, _state.CurrentLayoutVersion, op.Seq, _state.BaseFileSha256, ActiveEditorCount,
            false, true, new[] { op }, _state.BaseSnapshotSeq);
        return System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(ProtocolEnvelope.Create("CatchUp", page), ZallaVanJson.Options).Length > Limit;
    }

    /// <summary>
    /// Whether an op on <paramref name="sheetIndex"/> is inside the swap's hold set: a checkpoint
    /// that shifts cells holds its declared sheet, or every sheet when none is declared; a
    /// checkpoint without a shift holds nothing.
    /// </summary>
    private static bool HoldsSheet(SwapInfo swap, int sheetIndex)
    {
        // A non-checkpoint commit, or a checkpoint that does not shift cells, never holds ops.
        if (!swap.Request.IsCheckpoint || !swap.Request.ShiftsCells) return false;
        return swap.Request.AffectedSheetIndex is null || swap.Request.AffectedSheetIndex == sheetIndex;
    }

    /// <summary>Returns ops retained since the request's last-seen sequence, paginated.</summary>
    public CatchUpResponse CatchUp(CatchUpRequest request)
    {
        if (request.RoomKey != _roomKey)
            throw new InvalidOperationException($"CatchUp for wrong room {request.RoomKey} (expected {_roomKey}).");

        var pending = _state.LiveOps.Where(op => op.Seq > request.LastSeenSeq).OrderBy(op => op.Seq).ToList();
        // MaxOpsPerPage of zero or less is read as 1, so every page still moves the client
        // forward.
        var max = Math.Max(1, request.MaxOpsPerPage);
        var page = new List<CellEditOp>();
        var pageBytes = 0L;
        for (var i = 0; i < pending.Count; i++)
        {
            var opBytes = SerializedSize(pending[i]);
            // The first op always goes on the page even when it alone exceeds MaxCatchUpPageBytes,
            // so one large op can't stall catch-up.
            if (page.Count >= max || (page.Count > 0 && pageBytes + opBytes > _config.MaxCatchUpPageBytes))
                break;
            page.Add(pending[i]);
            pageBytes += opBytes;
        }
        return new CatchUpResponse(
            _roomKey, _state.CurrentLayoutVersion, _state.CurrentSeq, _state.BaseFileSha256, ActiveEditorCount,
            ReloadRequired: request.LastSeenLayoutVersion < _state.CurrentLayoutVersion || request.LastSeenSeq < _state.BaseSnapshotSeq,
            HasMore: page.Count < pending.Count,
            Ops: page.ToArray(),
            BaseSnapshotSeq: _state.BaseSnapshotSeq);
    }

    private static long SerializedSize(CellEditOp op) => System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(op, ZallaVanJson.Options).Length;

    // ---- Checkpoint commit (sections 7.3, 7.4) --------------------------------------------

    /// <summary>
    /// Validates a CommitReady and either terminates it (stale/invalid) or transitions
    /// Idle → Swapping and hands back a swap job for the caller to execute OUTSIDE the room mutex.
    /// </summary>
    public CommitDecision CommitReady(CommitReadyRequest request)
    {
        if (request is null)
            throw new ProtocolException("CommitReadyRequest is required.");
        if (!string.Equals(request.RoomKey, _roomKey, StringComparison.Ordinal))
            throw new ProtocolException($"CommitReady for wrong room {request.RoomKey} (expected {_roomKey}).");
        if (string.IsNullOrWhiteSpace(request.ClientInstanceId))
            throw new ProtocolException("CommitReadyRequest.ClientInstanceId is required.");
        if (_state.Quarantined)
            return Terminal(request, CommitOutcome.NeedsRecovery, "room journal is quarantined");
        if (!SwapPaths.IsValidCommitId(request.CommitId))
            return Terminal(request, CommitOutcome.InvalidRequest, "invalid CommitId format");

        // Stale = committed base or declared sequence is already ahead of the client (s.7.3).
        if (request.BaseLayoutVersion < _state.CurrentLayoutVersion || request.SnapshotSeq < _state.BaseSnapshotSeq)
        {
            // Every rejection that has read the request's staged file deletes it, so a refused
            // commit leaves no staged temp file behind.
            _files.DeleteStagedFile(request.CommitId);
            return Terminal(
                request,
                request.IsCheckpoint ? CommitOutcome.Restartable : CommitOutcome.ConfirmedNoEffect,
                $"stale commit (client lv={request.BaseLayoutVersion}/seq={request.SnapshotSeq}, server lv={_state.CurrentLayoutVersion}/baseSeq={_state.BaseSnapshotSeq})");
        }
        // Example: CurrentSeq 40 and SnapshotSeq 41 means the client claims an op the server never
        // sequenced.
        if (request.SnapshotSeq > _state.CurrentSeq)
        {
            _files.DeleteStagedFile(request.CommitId);
            return Terminal(request, CommitOutcome.InvalidRequest, $"declared SnapshotSeq {request.SnapshotSeq} exceeds server CurrentSeq {_state.CurrentSeq}");
        }
        // Intervening peer edits on a checkpoint shift are rejected without holding (s.7.5):
        // restartable, never remapped. A checkpoint that does NOT really shift cells holds
        // nothing server-side, so intervening peer edits are applied normally. When the shift
        // declares an affected sheet, only peer edits on that sheet are refused.
        if (request.IsCheckpoint && request.ShiftsCells &&
            _state.LiveOps.Any(op => op.Seq > request.SnapshotSeq
                && (request.AffectedSheetIndex is null || op.SheetIndex == request.AffectedSheetIndex)))
        {
            _files.DeleteStagedFile(request.CommitId);
            return Terminal(request, CommitOutcome.Restartable, "intervening peer edit on shifted sheet");
        }

        // This is checked after the stale and peer-edit tests, so an in-flight swap reports Saving
        // only to a commit that would otherwise pass.
        if (_state.Phase == RoomPhase.Swapping)
            return Terminal(request, CommitOutcome.Saving, "swap already in flight");

        if (!_files.StagedFileExists(request.CommitId))
            return Terminal(request, CommitOutcome.InvalidRequest, $"staged file .zallavan.{request.CommitId}.tmp not found on server");

        // The phase and swap info are set together; DequeueSwapJob and every callback read both.
        _state.Phase = RoomPhase.Swapping;
        _state.Swap = new SwapInfo
        {
            CommitId = request.CommitId,
            Request = request,
            OldLayoutVersion = _state.CurrentLayoutVersion,
            OldBaseFileSha256 = _state.BaseFileSha256,
            StartedAt = _clock.GetUtcNow(),
        };
        return new CommitDecision(CommitOutcome.Swapping, null);
    }

    /// <summary>
    /// Claims the single idempotent swap job for the accepted commit. Called by the host under
    /// the room mutex after a successful <see cref="CommitReady"/>.
    /// </summary>
    public SwapJob? DequeueSwapJob()
    {
        // JobDequeued makes this a one-shot call, so a second call for the same swap returns null
        // and the job never runs twice.
        if (_state.Phase != RoomPhase.Swapping || _state.Swap is not { } swap || swap.JobDequeued)
            return null;

        swap.JobDequeued = true;
        return new SwapJob(
            swap.CommitId,
            _files.StagedPathFor(swap.CommitId),
            swap.Request.StagedFileSha256,
            ValidateDimensions: swap.Request.IsCheckpoint && !swap.Request.ShiftsCells,
            OpsForValidation: _state.LiveOps.Where(op => op.Seq <= swap.Request.SnapshotSeq).ToList());
    }

    /// <summary>
    /// Fails a swap that exceeded <see cref="ServiceConfig.SwapTimeoutSeconds"/>.
    /// </summary>
    public SwapAbortResult? CheckSwapTimeout()
    {
        if (_state.Phase != RoomPhase.Swapping || _state.Swap is not { } swap)
            return null;
        if (_clock.GetUtcNow() - swap.StartedAt < TimeSpan.FromSeconds(_config.SwapTimeoutSeconds))
            return null;
        return OnSwapFailed(swap.CommitId, new SwapFailure(SwapFailureKind.Timeout,
            "Swap worker exceeded the configured timeout."));
    }

    // ---- ISwapCallbacks (section 7.4, s.7.7) -----------------------------------------------

    public void OnSwapPrepared(string commitId)
    {
        var swap = RequireSwap(commitId);
        if (swap.IntentFsynced)
            return; // per contract: second call is a no-op
        // The intent records the layout the swap will produce: old plus one for a checkpoint, else
        // unchanged.
        var intent = new CommitIntent(
            commitId,
            swap.Request.StagedFileSha256,
            swap.Request.IsCheckpoint ? swap.OldLayoutVersion + 1 : swap.OldLayoutVersion,
            swap.Request.SnapshotSeq,
            swap.Request.IsCheckpoint && swap.Request.ShiftsCells,
            swap.Request.AffectedSheetIndex);
        // The intent must be durable before the file is replaced; recovery uses it to tell a
        // finished swap from an abandoned one.
        try { _journal.Append(CommitIntentJournalLine.For(intent)); } // fsynced by Append
        catch
        {
            // A lost intent is UNCLASSIFIABLE recovery state; refuse further room writes.
            _state.Quarantined = true;
            throw;
        }
        // The intent counts as fsynced only after Append returns, so OnSwapFailed can still take
        // the cheap abort branch.
        swap.Intent = intent;
        swap.IntentFsynced = true;
    }

    public SwapCompletion OnSwapCompleted(string commitId)
    {
        var swap = RequireSwap(commitId);
        if (!swap.IntentFsynced || swap.Intent is null)
            throw new InvalidOperationException($"OnSwapCompleted called before OnSwapPrepared for commit {commitId}.");

        // Double-check directly at finalize: the file must now hash to NewBaseSha256 (s.7.7).
        var postSha = _files.ComputeSha256(_files.CanonicalPath);
        // Hashes are compared ignoring case, so hex in upper or lower case matches.
        if (!string.Equals(postSha, swap.Intent.NewBaseSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Post-replace canonical file SHA-256 did not match the fsynced CommitIntent.");

        return FinalizeSwap(swap, postSha);
    }

    public SwapAbortResult OnSwapFailed(string commitId, SwapFailure failure)
    {
        var swap = RequireSwap(commitId);
        // Before the intent exists, the canonical file can't have been replaced, so the abort
        // needs no journal line.
        if (!swap.IntentFsynced)
        {
            // No CommitIntent fsynced yet: drop the staged file and release held ops.
            _files.DeleteStagedFile(commitId);
            _state.Phase = RoomPhase.Idle;
            _state.Swap = null;
            return new SwapAbortResult(new CommitReadyResponse(
                _roomKey,
                commitId,
                CommitOutcome.InvalidRequest,
                _state.CurrentLayoutVersion,
                _state.CurrentSeq,
                failure.Detail),
                false, null, FlushHeldOps(), false, commitId);
        }

        var fileExists = File.Exists(_files.CanonicalPath);
        var sha = fileExists ? _files.ComputeSha256(_files.CanonicalPath) : null;

        // Intent! holds because IntentFsynced is set only together with Intent in OnSwapPrepared.
        if (sha is not null && string.Equals(sha, swap.Intent!.NewBaseSha256, StringComparison.OrdinalIgnoreCase))
        {
            // The file was replaced even though our call failed after replace: finalize (s.7.4).
            var completion = FinalizeSwap(swap, sha);
            return new SwapAbortResult(completion.Response, true, completion, Array.Empty<RoutedOpDecision>(), false, commitId);
        }

        // The file still matches the old base, so it was not replaced and the intent is cancelled
        // in the journal.
        if (sha is not null && string.Equals(sha, swap.OldBaseFileSha256, StringComparison.OrdinalIgnoreCase))
        {
            // Abort: append SWAP/CommitAborted so recovery ignores the intent pair, staged file
            // deleted best-effort (s.7.7 "aborted" branch), old metadata kept.
            try { _journal.Append(CommitAbortedJournalLine.For(commitId)); }
            catch
            {
                // If the abort line can't be written, the intent stays open, so the room is
                // quarantined and the held ops stay queued.
                _state.Quarantined = true;
                _state.Phase = RoomPhase.Idle;
                _state.Swap = null;
                throw;
            }
            // The staged file is deleted only after the abort line is durable.
            _files.DeleteStagedFile(commitId);
            _state.Phase = RoomPhase.Idle;
            _state.Swap = null;
            var released = FlushHeldOps();
            return new SwapAbortResult(
                new CommitReadyResponse(_roomKey, commitId, CommitOutcome.InvalidRequest, _state.CurrentLayoutVersion, _state.CurrentSeq,
                    "Swap aborted; the file was not replaced."),
                false, null, released, false, commitId);
        }

        // Unexpected SHA or missing file: quarantine the room journal (s.7.7).
        if (File.Exists(_journal.Path))
            _files.Quarantine(_journal.Path, $".quarantine-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}");
        _state.Quarantined = true;
        _state.Phase = RoomPhase.Idle;
        _state.Swap = null;
        // Even under quarantine the held ops are released, and since quarantine is already set,
        // each re-submit answers AccessDenied.
        var held = FlushHeldOps();
        return new SwapAbortResult(
            new CommitReadyResponse(_roomKey, commitId, CommitOutcome.NeedsRecovery, _state.CurrentLayoutVersion, _state.CurrentSeq,
                "Room journal quarantined: canonical file matches neither CommitIntent nor prior base."),
            false, null, held, true, commitId);
    }

    // ---- Finalize / held-op resolution ------------------------------------------------------

    private SwapCompletion FinalizeSwap(SwapInfo swap, string newBaseSha)
    {
        var snapshotSeq = swap.Request.SnapshotSeq;
        var isCheckpoint = swap.Request.IsCheckpoint;
        // A checkpoint advances the layout version (section 2), so tail-extend saves that declared
        // ShiftCellsAfter=false still bump it; the version stays monotonic across checkpoints.
        var newLayout = isCheckpoint ? swap.OldLayoutVersion + 1 : swap.OldLayoutVersion;

        // History is built on a copy, so a failed rewrite leaves the in-memory ShiftHistory as it
        // was.
        var shiftHistory = new List<LayoutShift>(_state.ShiftHistory);
        if (isCheckpoint && swap.Request.ShiftsCells)
            shiftHistory.Add(new LayoutShift(swap.OldLayoutVersion, newLayout, swap.Request.AffectedSheetIndex));

        // Rewrite base + carry retained ops (s.7.3 finalize order). The new ROOM header declares
        // whether ops past the snapshot sequence remain.
        try
        {
            // canonicalFileStale is true only when ops past the snapshot survive the rewrite.
            _journal.Rewrite(RoomHeaderJournalLine.For(newLayout, snapshotSeq, newBaseSha, canonicalFileStale: _state.CurrentSeq > snapshotSeq, shiftHistory: shiftHistory.ToArray()), snapshotSeq);
        }
        catch
        {
            _state.Quarantined = true;
            _state.Phase = RoomPhase.Idle;
            _state.Swap = null;
            throw;
        }

        // State changes only after the rewrite succeeds, so memory never gets ahead of the
        // journal.
        _state.BaseSnapshotSeq = snapshotSeq;
        _state.BaseFileSha256 = newBaseSha;
        if (isCheckpoint)
        {
            _state.CurrentLayoutVersion = newLayout;
            if (swap.Request.ShiftsCells)
            {
                _state.ShiftHistory.Clear();
                _state.ShiftHistory.AddRange(shiftHistory);
            }
        }
        // Dedup and live ops at or below the snapshot are folded into the new base and dropped.
        _state.DropDedupAtOrBelow(snapshotSeq);
        _state.DropOpsAtOrBelow(snapshotSeq);
        // The phase goes back to Idle before the held ops resolve; otherwise re-submitted ops
        // would be held again.
        _state.Phase = RoomPhase.Idle;
        _state.Swap = null;

        // Held ops: a real shift rejects them as LayoutShifted; a tail-extend re-runs them on the
        // extended layout and journals + acks them while still holding the lock (section 7.4).
        var feedback = ResolveHeldOps(rejectAsShifted: isCheckpoint && swap.Request.ShiftsCells);

        var response = new CommitReadyResponse(_roomKey, swap.CommitId, CommitOutcome.Saved, _state.CurrentLayoutVersion, _state.CurrentSeq);
        var completed = new CommitCompletedEvent(_roomKey, _state.CurrentLayoutVersion, snapshotSeq, _state.CurrentSeq, newBaseSha, isCheckpoint, ActiveEditorCount, swap.Request.ClientInstanceId);
        return new SwapCompletion(response, completed, feedback);
    }

    private IReadOnlyList<RoutedOpDecision> ResolveHeldOps(bool rejectAsShifted)
    {
        // The queue is copied and cleared first, because re-submitting may add to HeldOps again.
        var held = new List<PendingOp>(_state.HeldOps);
        _state.HeldOps.Clear();
        var decisions = new List<RoutedOpDecision>(held.Count);
        foreach (var pending in held)
        {
            if (rejectAsShifted)
                decisions.Add(new RoutedOpDecision(pending.Request.ClientInstanceId, OpDecision.Reject(pending.Request, "LayoutShifted", _state.CurrentLayoutVersion), pending.CorrelationId));
            else
                decisions.Add(new RoutedOpDecision(pending.Request.ClientInstanceId, SubmitCellOp(pending.Request, pending.AuthorUserSid, pending.AuthorDisplayName, pending.CorrelationId), pending.CorrelationId));
        }
        return decisions;
    }

    /// <summary>Releases held ops after an aborted swap: they flow on the unchanged layout.</summary>
    private IReadOnlyList<RoutedOpDecision> FlushHeldOps() => ResolveHeldOps(rejectAsShifted: false);

    private CommitDecision Terminal(CommitReadyRequest request, CommitOutcome outcome, string? userSummary = null)
        => new(outcome, new CommitReadyResponse(_roomKey, request.CommitId, outcome, _state.CurrentLayoutVersion, _state.CurrentSeq, userSummary));

    private SwapInfo RequireSwap(string commitId)
    {
        // The callback must name the swap in flight, which keeps a late callback for an old commit
        // away from the current swap.
        if (_state.Phase != RoomPhase.Swapping || _state.Swap is not { } swap || swap.CommitId != commitId)
            throw new InvalidOperationException($"Swap callback for unexpected commit {commitId} (phase {_state.Phase}).");
        return swap;
    }

    void ISwapCallbacks.OnSwapPrepared(string commitId) => OnSwapPrepared(commitId);
    SwapCompletion ISwapCallbacks.OnSwapCompleted(string commitId) => OnSwapCompleted(commitId);
    SwapAbortResult ISwapCallbacks.OnSwapFailed(string commitId, SwapFailure failure) => OnSwapFailed(commitId, failure);
}
