/*
 * Tests a commit end to end in two halves. A CommitReady request goes through the room handler,
 * which hands back a swap job instead of a reply. The swap job then runs on a DiskSwapWorker with
 * the real OpenXML inspector and a local file store, and the worker reports back through
 * ServiceSwapCallbacks. Each test then checks the canonical file, the staged file, the committer's
 * reply, the broadcasts and the journal. The cases are a good swap, a staged file that fails
 * verification, commits that overlap or come late, and a swap that times out under a hand-driven
 * clock.
 */
using ZallaVan.Protocol;
using ZallaVan.Service;

namespace ZallaVan.Tests;

/// <summary>
/// The commit job through RoomActor, DiskSwapWorker, LocalFileStore and OpenXmlWorkbookInspector
/// (the room's WindowsFileStore replaces through kernel32, which is not here).
/// </summary>
public class ServiceCommitTests
{
    /// <summary>
    /// Joins the two halves of a commit. An accepted CommitReady must carry no reply, because the
    /// committer is answered only once the swap settles. Run is called synchronously, so
    /// callbacks.Result is expected to be filled by the time it returns.
    /// </summary>
    private static SwapDispatchResult RunSwap(RoomActor actor, IFileStore files, DispatchResult accepted)
    {
        Assert.Null(accepted.Reply);
        var callbacks = new ServiceSwapCallbacks(actor);
        new DiskSwapWorker(files, new OpenXmlWorkbookInspector()).Run(accepted.SwapJob!, callbacks);
        return callbacks.Result!;
    }

    private static ProtocolEnvelope Commit(CommitReadyRequest request) => ProtocolEnvelope.Create(Methods.CommitReady, request);

    [Fact]
    public void A_checkpoint_swaps_the_staged_workbook_in_advances_the_layout_and_announces_it()
    {
        using var s = new ServiceScratch();
        var actor = s.NewActor(out var files);
        var handler = ServiceScratch.Ready(actor, "c1");
        ServiceScratch.Ack(handler, s.Op("c1", "op-1"));
        ServiceScratch.Ack(handler, s.Op("c1", "op-2", row: 2));
        var id = Guid.NewGuid().ToString("D");
        var sha = ServiceScratch.Stage(files, id, "v1");

        // Ops 1 and 2 are acked, and the checkpoint covers snapshot seq 1, so only op-1 is inside
        // the new base file.
        var result = RunSwap(actor, files, handler.Handle(Commit(s.Commit(id, snapshotSeq: 1, sha))));

        // The canonical file now hashes to the staged file's hash, and the staged copy has been
        // consumed by the replace.
        Assert.Equal(sha, ServiceScratch.Sha(s.Canonical));
        Assert.False(File.Exists(files.StagedPathFor(id)));
        Assert.Equal(CommitOutcome.Saved, result.CommitterReply!.ReadPayload<CommitReadyResponse>()!.Outcome);
        var done = Assert.Single(result.Broadcasts);
        Assert.Equal(Methods.CommitCompleted, done.Method);
        var completed = done.ReadPayload<CommitCompletedEvent>()!;
        // Layout goes from 1 to 2, the base snapshot becomes 1, and the current seq stays at 2
        // because no op was added.
        Assert.Equal((2L, 1L, 2L, sha), (completed.NewLayoutVersion, completed.NewBaseSnapshotSeq, completed.CurrentSeq, completed.NewBaseFileSha256));
        // The canonical file is stale again because op 2 lies past the snapshot it was saved at.
        Assert.Equal((RoomPhase.Idle, 2L, true), (actor.Phase, actor.CurrentLayoutVersion, actor.CanonicalFileStale));

        // The journal restarts from the new base and keeps only the op past the snapshot.
        var lines = new RoomJournal(s.JournalPath, long.MaxValue).Scan();
        var header = Assert.IsType<RoomHeaderJournalLine>(lines[0]);
        Assert.Equal((2L, 1L, sha, true), (header.CurrentLayoutVersion, header.BaseSnapshotSeq, header.BaseFileSha256, header.CanonicalFileStale));
        Assert.Equal(2L, Assert.Single(lines.OfType<OpJournalLine>()).EditOp.Seq);
    }

    [Theory]
    [InlineData("hash")]
    [InlineData("dimension")]
    public void A_staged_file_that_fails_verification_is_refused_and_the_old_workbook_kept(string fault)
    {
        using var s = new ServiceScratch();
        var actor = s.NewActor(out var files);
        var handler = ServiceScratch.Ready(actor, "c1");
        ServiceScratch.Ack(handler, s.Op("c1", "op-1"));
        var before = ServiceScratch.Sha(s.Canonical);
        var id = Guid.NewGuid().ToString("D");
        // A non-shifting checkpoint whose sheet grew to column Z was really a structural edit.
        var sha = ServiceScratch.Stage(files, id, "v1", fault == "dimension" ? "A1:Z2" : "A1:B2");
        // In the "hash" case the declared hash cannot match the staged file. In the "dimension"
        // case the hash matches and only the sheet-shape check fails.
        var declared = fault == "hash" ? new string('0', 64) : sha;

        var result = RunSwap(actor, files, handler.Handle(Commit(s.Commit(id, 1, declared))));

        // Either fault gives InvalidRequest with no broadcast. The old workbook and layout version
        // 1 are kept, the staged file is still deleted, and no commit intent is journaled, so the
        // refusal comes before anything durable.
        Assert.Equal(CommitOutcome.InvalidRequest, result.CommitterReply!.ReadPayload<CommitReadyResponse>()!.Outcome);
        Assert.Empty(result.Broadcasts);
        Assert.Equal(before, ServiceScratch.Sha(s.Canonical));
        Assert.False(File.Exists(files.StagedPathFor(id)));
        Assert.Equal((RoomPhase.Idle, 1L, before), (actor.Phase, actor.CurrentLayoutVersion, actor.BaseFileSha256));
        Assert.DoesNotContain(new RoomJournal(s.JournalPath, long.MaxValue).Scan(), l => l is CommitIntentJournalLine);
    }

    [Fact]
    public void A_commit_while_a_swap_runs_is_told_Saving_and_a_stale_one_is_refused()
    {
        using var s = new ServiceScratch();
        var actor = s.NewActor(out var files);
        var handler = ServiceScratch.Ready(actor, "c1");
        ServiceScratch.Ack(handler, s.Op("c1", "op-1"));
        var first = Guid.NewGuid().ToString("D");
        var accepted = handler.Handle(Commit(s.Commit(first, 1, ServiceScratch.Stage(files, first, "v1"))));

        var second = Guid.NewGuid().ToString("D");
        // A second commit that arrives while the first swap is pending is answered at once with
        // Saving, and its staged file is left in place.
        var busy = handler.Handle(Commit(s.Commit(second, 1, ServiceScratch.Stage(files, second, "v2"))));
        Assert.Equal(CommitOutcome.Saving, busy.Reply!.ReadPayload<CommitReadyResponse>()!.Outcome);

        RunSwap(actor, files, accepted);
        // The hash is read back from the second staged file, which proves Saving did not delete
        // it. After the first swap has moved the layout on, the same request is Restartable and
        // its staged file is removed.
        var stale = handler.Handle(Commit(s.Commit(second, 1, ServiceScratch.Sha(files.StagedPathFor(second)))));
        Assert.Equal(CommitOutcome.Restartable, stale.Reply!.ReadPayload<CommitReadyResponse>()!.Outcome);
        Assert.False(File.Exists(files.StagedPathFor(second)));
    }

    /// <summary>
    /// A TimeProvider whose time is a plain field starting at the Unix epoch, so the test moves
    /// time forward by hand and the timeout check is deterministic.
    /// </summary>
    private sealed class ManualClock : TimeProvider
    {
        public DateTimeOffset Now = DateTimeOffset.UnixEpoch;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public void A_swap_that_outlives_SwapTimeoutSeconds_is_failed_and_its_staged_file_dropped()
    {
        using var s = new ServiceScratch();
        var clock = new ManualClock();
        var actor = s.NewActor(out var files, clock: clock);
        var handler = ServiceScratch.Ready(actor, "c1");
        ServiceScratch.Ack(handler, s.Op("c1", "op-1"));
        var id = Guid.NewGuid().ToString("D");
        handler.Handle(Commit(s.Commit(id, 1, ServiceScratch.Stage(files, id, "v1"))));

        // With a timeout of T seconds, nothing aborts at T-1 seconds, and the abort fires as soon
        // as a full T seconds have passed.
        clock.Now += TimeSpan.FromSeconds(ServiceConfig.Default.SwapTimeoutSeconds - 1);
        Assert.Null(actor.CheckSwapTimeout());
        clock.Now += TimeSpan.FromSeconds(1);
        var abort = actor.CheckSwapTimeout()!;

        // The abort fails the commit as InvalidRequest, returns the room to Idle and drops the
        // staged file.
        Assert.Equal(CommitOutcome.InvalidRequest, abort.Response.Outcome);
        Assert.Equal(RoomPhase.Idle, actor.Phase);
        Assert.False(File.Exists(files.StagedPathFor(id)));
    }
}
