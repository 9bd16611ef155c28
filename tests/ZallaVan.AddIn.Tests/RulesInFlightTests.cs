/*
 * Covers `InFlightTracker`, which holds back the applied-sequence watermark while local edits are
 * unacknowledged. The tracker registers a local op's cells and reports which cells a peer op
 * overlaps. When an overlapping peer op is skipped, the watermark is held below that op's seq. The
 * hold lifts only when the blocking local edit is accepted at a later seq or the tracker is reset.
 * Abort, plain `Complete`, or a skip with nothing pinned leaves an unresolved gap.
 */
using ZallaVan.Protocol;

namespace ZallaVan.AddIn.Tests;

public class RulesInFlightTests
{
    /// <summary>
    /// Builds a peer op on the given sheet in which every cell's value is the op's own seq, so
    /// later assertions can tell which op a value came from. The other fields are fixed
    /// placeholders.
    /// </summary>
    internal static CellEditOp Op(long seq, int sheet, params (int Row, int Col)[] cells) => new(
        seq, 1, "room", "op-" + seq, "S-1-5-21", "Peer", "peer", DateTimeOffset.UtcNow, sheet,
        cells.Select(c => new CellUpdate(c.Row, c.Col, Value: CellValue.Number(seq))).ToList());

    [Fact]
    public void Watermark_is_held_below_a_peer_seq_blocked_by_a_local_edit_until_the_ack()
    {
        var t = new InFlightTracker();
        t.Reset(3);
        // `CellCoord` takes sheet first, so this pins cell (2,2) on sheet 1, and the same cell on
        // sheet 2 does not overlap.
        t.Register("mine", new[] { new CellCoord(1, 2, 2) });

        var peer = Op(5, 1, (2, 2));
        Assert.Single(t.OverlappingCells(peer));
        Assert.Empty(t.OverlappingCells(Op(5, 2, (2, 2))));
        t.RecordSkippedOverlap(peer);
        // Advancing to 6 stops at 4, one below the skipped peer seq 5.
        t.AdvanceLastApplied(6);
        Assert.Equal(4, t.LastAppliedSeq);

        // The server ordered the local edit after the skipped peer op: its value wins, the gap closes.
        Assert.True(t.CompleteAccepted("mine", 7));
        Assert.Equal(7, t.LastAppliedSeq);
        Assert.False(t.HasInFlight);
        Assert.False(t.HasUnresolvedSkippedGap);
    }

    /// <summary>
    /// The local edit blocked peer seq 5. An ack at 4 or 5 orders it before that peer, so the gap
    /// stays and the watermark holds at 4. An ack at 6 resolves the gap and lets the watermark
    /// reach 9.
    /// </summary>
    [Theory]
    [InlineData(5, false)]
    [InlineData(4, false)]
    [InlineData(6, true)]
    public void CompleteAccepted_resolves_only_when_the_ack_comes_after_every_blocked_peer(long assigned, bool resolved)
    {
        var t = new InFlightTracker();
        t.Register("mine", new[] { new CellCoord(1, 1, 1) });
        t.RecordSkippedOverlap(Op(5, 1, (1, 1)));

        Assert.Equal(resolved, t.CompleteAccepted("mine", assigned));
        Assert.Equal(!resolved, t.HasUnresolvedSkippedGap);
        t.AdvanceLastApplied(9);
        Assert.Equal(resolved ? 9 : 4, t.LastAppliedSeq);
    }

    [Fact]
    public void Abort_or_Complete_after_blocking_a_peer_leaves_an_unresolved_gap_until_a_reset()
    {
        var t = new InFlightTracker();
        t.Register("free", new[] { new CellCoord(1, 9, 9) });
        // `Abort` returns true only when the aborted edit had blocked a peer op. This one blocked
        // none, so no gap appears.
        Assert.False(t.Abort("free"));
        Assert.False(t.HasUnresolvedSkippedGap);

        t.Register("mine", new[] { new CellCoord(1, 1, 1) });
        t.RecordSkippedOverlap(Op(3, 1, (1, 1), (1, 2)));
        Assert.True(t.Abort("mine"));
        Assert.True(t.HasUnresolvedSkippedGap);
        t.AdvanceLastApplied(8);
        // Held at 2, one below the skipped seq 3.
        Assert.Equal(2, t.LastAppliedSeq);

        // A reset to 8 clears the gap, so the next advance reaches 9.
        t.Reset(8);
        Assert.False(t.HasUnresolvedSkippedGap);
        t.AdvanceLastApplied(9);
        Assert.Equal(9, t.LastAppliedSeq);

        t.Register("acked", new[] { new CellCoord(1, 1, 1) });
        t.RecordSkippedOverlap(Op(11, 1, (1, 1)));
        // Plain `Complete` carries no server seq, so it cannot close the gap. The watermark holds
        // at 10, below skipped seq 11.
        t.Complete("acked");
        Assert.True(t.HasUnresolvedSkippedGap);
        t.AdvanceLastApplied(12);
        Assert.Equal(10, t.LastAppliedSeq);
    }

    [Fact]
    public void A_skip_with_no_in_flight_pin_is_an_unresolved_gap()
    {
        var t = new InFlightTracker();
        t.Reset(1);
        // With no in-flight edit to pin, the watermark does not even rise to 3 below the skipped
        // seq 4: it stays at the reset value 1.
        t.RecordSkippedOverlap(Op(4, 1, (1, 1)));
        Assert.True(t.HasUnresolvedSkippedGap);
        t.AdvanceLastApplied(10);
        Assert.Equal(1, t.LastAppliedSeq);
    }

    [Fact]
    public void BlockAdvance_pins_every_in_flight_op_below_the_skipped_seq()
    {
        var t = new InFlightTracker();
        t.Register("a", new[] { new CellCoord(1, 1, 1) });
        t.Register("b", new[] { new CellCoord(2, 1, 1) });
        // Pins both in-flight ops, so the watermark holds at 5.
        t.BlockAdvance(6);
        t.AdvanceLastApplied(9);
        Assert.Equal(5, t.LastAppliedSeq);

        // After "a" is accepted at 10 the watermark stays at 5 because "b" is still pinned. It
        // rises to 11 only once "b" is accepted.
        Assert.True(t.CompleteAccepted("a", 10));
        Assert.Equal(5, t.LastAppliedSeq);
        Assert.True(t.CompleteAccepted("b", 11));
        Assert.Equal(11, t.LastAppliedSeq);
    }
}
