using System;
using System.Collections.Generic;
using System.Linq;
using ZallaVan.Protocol;

namespace ZallaVan.AddIn;

public readonly record struct CellCoord(int SheetIndex, int Row, int Col);

/// <summary>
/// Local commit observability: tracks local ops until the server acknowledges
/// them and holds the applied-sequence watermark below peer ops they blocked;
/// an abort or an overlap-skip without a pin leaves an unresolved gap. Also
/// *detects* overlaps touching tracked in-flight cells; automatic preservation
/// was removed.
/// </summary>
public sealed class InFlightTracker
{
    private readonly List<InFlightEntry> _inFlight = new();
    private long _highestObservedApplied;

    /// <summary>
    /// Only moves forward, except when the sequence-taking Reset sets it outright.
    /// </summary>
    public long LastAppliedSeq { get; private set; }
    public bool HasInFlight => _inFlight.Count > 0;
    public bool HasUnresolvedSkippedGap => _hasUnresolvedAbortedSkip;
    private bool _hasUnresolvedAbortedSkip;

    /// <summary>Register an op as local-commit-in-flight.</summary>
    public void Register(string clientOpId, IReadOnlyList<CellCoord> coords)
    {
        // The coordinates are copied so later changes to the caller's list cannot alter what is
        // tracked. Duplicate ids become separate entries, and Complete or Abort remove them all.
        _inFlight.Add(new InFlightEntry(clientOpId, coords.ToList()));
    }

    /// <summary>Service ack: the op is applied and sequenced.</summary>
    public void Complete(string clientOpId)
    {
        // Completing an unknown id removes nothing but still recomputes the watermark. With no
        // assigned sequence to compare, a pin that had blocked a peer op leaves the gap
        // unresolved, so the op is released exactly as Abort releases it.
        Abort(clientOpId);
    }

    /// <summary>
    /// Service ack for an op: the service applied exactly
    /// <paramref name="assignedSeq"/>. If the op had blocked a peer op at or
    /// above that sequence, the gap stays unresolved and the caller must
    /// broadcast a document resync instead of treating the gap as resolved.
    /// No blocked peers → the jump is safe.
    /// </summary>
    public bool CompleteAccepted(string clientOpId, long assignedSeq)
    {
        var resolved = true;
        for (var i = _inFlight.Count - 1; i >= 0; i--)
        {
            var e = _inFlight[i];
            if (e.ClientOpId != clientOpId) continue;
            // A blocked peer at or above the assigned sequence was ordered after this op while its
            // write was skipped locally. Example: blocked 7 with assigned 7 leaves the gap
            // unresolved, while blocked 7 with assigned 8 resolves it.
            if (e.BlockedPeerSeqs.Any(blocked => assignedSeq <= blocked))
                resolved = false;
            _inFlight.RemoveAt(i);
        }
        // The flag is sticky: it freezes the watermark until one of the Reset overloads clears it.
        if (!resolved) _hasUnresolvedAbortedSkip = true;
        if (assignedSeq > _highestObservedApplied)
            _highestObservedApplied = assignedSeq;
        RecomputeWatermark();
        return resolved;
    }

    /// <summary>
    /// Abort (undo/failure/service rejection): release the in-flight pin so the
    /// watermark resumes, but leave the gap injected — peers must not advance
    /// past a change that lives only in this client's Excel history.
    /// Returns true if the abort dropped a pin that had blocked a peer edit
    /// (unresolved gap — caller broadcasts a document resync).
    /// </summary>
    public bool Abort(string clientOpId)
    {
        var hadBlocked = false;
        for (var i = _inFlight.Count - 1; i >= 0; i--)
        {
            if (_inFlight[i].ClientOpId != clientOpId) continue;
            if (_inFlight[i].BlockedPeerSeqs.Count > 0) hadBlocked = true;
            _inFlight.RemoveAt(i);
        }
        if (hadBlocked) _hasUnresolvedAbortedSkip = true;
        RecomputeWatermark();
        return hadBlocked;
    }

    /// <summary>
    /// Drop all in-flight ops and skip gaps, keeping the current watermark as
    /// the highest observed sequence.
    /// </summary>
    public void Reset()
    {
        _inFlight.Clear();
        _hasUnresolvedAbortedSkip = false;
        // The watermark itself is not lowered; only the observed ceiling drops back to it.
        _highestObservedApplied = LastAppliedSeq;
    }

    /// <summary>
    /// Resync reset: adopt the base snapshot's sequence and discard every peer
    /// gap — the reloaded document supersedes all ops the gaps represented.
    /// </summary>
    public void Reset(long baseSnapshotSeq)
    {
        _inFlight.Clear();
        _hasUnresolvedAbortedSkip = false;
        LastAppliedSeq = baseSnapshotSeq;
        _highestObservedApplied = baseSnapshotSeq;
    }

    /// <summary>Record an observed inbound sequence even when not applied (overlap skip).</summary>
    public void AdvanceLastApplied(long seq)
    {
        if (seq > _highestObservedApplied) _highestObservedApplied = seq;
        RecomputeWatermark();
    }

    /// <summary>
    /// Watermark advance: no advance while an unresolved skip gap exists, no
    /// advance past the highest observed sequence, and no advance past a peer
    /// op still blocked by an in-flight local commit.
    /// </summary>
    private void RecomputeWatermark()
    {
        if (_hasUnresolvedAbortedSkip) return;
        long? ceiling = null;
        foreach (var entry in _inFlight)
        {
            foreach (var blocked in entry.BlockedPeerSeqs)
            {
                // The watermark may reach just below a blocked sequence. Example: blocked 12 with
                // 20 observed caps it at 11.
                var bound = blocked - 1;
                ceiling = ceiling is null ? bound : Math.Min(ceiling.Value, bound);
            }
        }
        // Taking the minimum never lowers the watermark, because of the check on the next line.
        var advanced = ceiling is long c ? Math.Min(_highestObservedApplied, c) : _highestObservedApplied;
        if (advanced > LastAppliedSeq) LastAppliedSeq = advanced;
    }

    /// <summary>
    /// Returns the coordinates of the incoming edit that overlap any tracked in-flight coordinate.
    /// Empty means there is no overlap.
    /// </summary>
    public IReadOnlyList<CellCoord> OverlappingCells(CellEditOp incoming)
    {
        // With nothing in flight the result is always empty, so no peer op is ever pinned.
        if (_inFlight.Count == 0) return Array.Empty<CellCoord>();

        HashSet<CellCoord> inFlightSet = new();
        foreach (var entry in _inFlight)
        {
            foreach (var coord in entry.Coords)
            {
                // Only the incoming sheet matters, because the coordinates compared below all
                // carry the incoming sheet index.
                if (coord.SheetIndex == incoming.SheetIndex)
                    inFlightSet.Add(coord);
            }
        }
        if (inFlightSet.Count == 0) return Array.Empty<CellCoord>();

        List<CellCoord> overlap = new();
        foreach (var update in incoming.Updates)
        {
            // Duplicate updates to one cell appear in the result once per update.
            var coord = new CellCoord(incoming.SheetIndex, update.Row, update.Col);
            if (inFlightSet.Contains(coord)) overlap.Add(coord);
        }
        return overlap;
    }

    /// <summary>
    /// Record a loud, bounded gap after an overlap skip. This does not make
    /// blocked local and peer values converge; it only prevents the local
    /// watermark from silently covering the missing peer sequence.
    /// </summary>
    public void RecordSkippedOverlap(CellEditOp incoming)
    {
        var coords = new HashSet<CellCoord>(incoming.Updates
            .Select(u => new CellCoord(incoming.SheetIndex, u.Row, u.Col)));
        // Pin by overlap, not exact coordinate membership: an op covering one
        // in-flight cell blocks its whole sequence.
        var pinned = false;
        foreach (var entry in _inFlight)
        {
            if (entry.Coords.Any(coords.Contains))
            {
                if (!entry.BlockedPeerSeqs.Contains(incoming.Seq))
                    entry.BlockedPeerSeqs.Add(incoming.Seq);
                pinned = true;
            }
        }
        // Observation stops just below the skipped sequence. Example: a skip at 15 raises observed
        // to 14, never to 15.
        if (_highestObservedApplied < incoming.Seq - 1)
            _highestObservedApplied = incoming.Seq - 1;
        // No pin to attach to (the overlapping op already left the in-flight
        // list): mark the gap unresolved.
        if (!pinned) _hasUnresolvedAbortedSkip = true;
        RecomputeWatermark();
    }

    /// <summary>
    /// The service advanced past a peer op this client dropped without
    /// applying. Every in-flight op pins that sequence so the watermark stays
    /// below the gap. Idempotent with RecordSkippedOverlap.
    /// </summary>
    public void BlockAdvance(long skippedSeq)
    {
        // With nothing in flight no pin is added, yet unlike RecordSkippedOverlap the gap is not
        // marked unresolved. Only the observed ceiling below the skipped sequence limits the
        // watermark.
        if (_inFlight.Count > 0)
        {
            foreach (var entry in _inFlight)
                if (!entry.BlockedPeerSeqs.Contains(skippedSeq))
                    entry.BlockedPeerSeqs.Add(skippedSeq);
        }
        if (_highestObservedApplied < skippedSeq - 1)
            _highestObservedApplied = skippedSeq - 1;
        RecomputeWatermark();
    }

    private sealed class InFlightEntry
    {
        public InFlightEntry(string clientOpId, List<CellCoord> coords)
        {
            ClientOpId = clientOpId;
            Coords = coords;
            // BlockedPeerSeqs is filled by RecordSkippedOverlap and BlockAdvance, and the Contains
            // checks there keep it free of duplicates.
            BlockedPeerSeqs = new List<long>();
        }

        public string ClientOpId { get; }
        public List<CellCoord> Coords { get; }
        public List<long> BlockedPeerSeqs { get; }
    }
}
