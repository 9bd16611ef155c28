/*
 * Drives the room's request handling as a pipe connection would. Named clients send envelopes
 * through the ServiceRoom helper; each send returns the direct reply, and each client's queued
 * broadcasts are read back with Drain. The tests cover JoinRoom state, ClientReady presence,
 * SubmitCellOp ack, broadcast and dedup, CatchUp paging, LeaveRoom, requests cancelled by
 * disposal, the eviction flag on the last leave, and refusal of requests made in another client's
 * or room's name.
 */
using ZallaVan.Protocol;
using ZallaVan.Service;

namespace ZallaVan.Tests;

/// <summary>The room jobs through RoomContext, driven as a pipe connection drives them.</summary>
public class ServiceRoomTests
{
    [Fact]
    public void JoinRoom_replies_with_the_room_state_and_shows_pending_ops_as_stale()
    {
        using var r = new ServiceRoom();
        var reply = r.Send("c1", Methods.JoinRoom, new JoinRoomRequest("share", "book.xlsx", "c1"), "corr-join")!;

        // The reply echoes the request's correlation id so the client can match it.
        Assert.Equal(("JoinRoom", "corr-join"), (reply.Method, reply.CorrelationId));
        var fresh = reply.ReadPayload<JoinRoomResponse>()!;
        Assert.Equal(r.RoomKey, fresh.RoomKey);
        // A fresh room starts at layout version 1 with no snapshot and no ops, and its canonical
        // file is current.
        Assert.Equal((1L, 0L, 0L, false), (fresh.CurrentLayoutVersion, fresh.BaseSnapshotSeq, fresh.CurrentSeq, fresh.CanonicalFileStale));
        Assert.Equal(ServiceScratch.Sha(r.Canonical), fresh.BaseFileSha256);

        r.Connect("c1");
        r.Send("c1", Methods.SubmitCellOp, r.Op("c1", "op-1"));
        // After one op, a late joiner sees seq 1, a stale canonical file and pending ops.
        var late = r.Send("c2", Methods.JoinRoom, new JoinRoomRequest("share", "book.xlsx", "c2"))!.ReadPayload<JoinRoomResponse>()!;
        Assert.Equal((1L, true, true), (late.CurrentSeq, late.CanonicalFileStale, late.HasPendingOps));
        // Only c1 is listed, so a JoinRoom on its own does not put c2 on the roster.
        Assert.Equal("c1", Assert.Single(late.ActiveEditors!).UserName);
    }

    [Fact]
    public void ClientReady_broadcasts_the_roster_to_every_client_including_the_new_one()
    {
        using var r = new ServiceRoom();
        r.Connect("c1");
        r.Attach("c2");
        r.Send("c2", Methods.JoinRoom, new JoinRoomRequest("share", "book.xlsx", "c2"));

        // ClientReady returns no direct reply. Its effect is the presence broadcast, which reaches
        // the sender as well as everyone already in the room.
        Assert.Null(r.Send("c2", Methods.ClientReady, new ClientReadyNotice(r.RoomKey, "c2")));
        foreach (var client in new[] { "c1", "c2" })
        {
            var presence = Assert.Single(r.Drain(client));
            Assert.Equal(Methods.RoomPresence, presence.Method);
            var roster = presence.ReadPayload<RoomPresenceEvent>()!;
            Assert.Equal(2, roster.ActiveEditorCount);
            // The roster lists c1 first and then c2, matching the order in which the clients
            // arrived.
            Assert.Equal(["c1", "c2"], roster.ActiveEditors!.Select(e => e.UserName));
        }
    }

    [Fact]
    public void SubmitCellOp_acks_the_sender_broadcasts_to_the_others_and_reacks_a_duplicate()
    {
        using var r = new ServiceRoom();
        r.Connect("c1");
        r.Connect("c2");
        // Clears c1's queue of the presence event raised when c2 connected, so later Drain checks
        // see only what SubmitCellOp sends.
        r.Drain("c1");

        var reply = r.Send("c1", Methods.SubmitCellOp, r.Op("c1", "op-1"), "corr-op")!;
        Assert.Equal("corr-op", reply.CorrelationId);
        var ack = reply.ReadPayload<SubmitCellOpAck>()!;
        // The first op gets seq 1. The sender learns of it only through the ack and never receives
        // its own op as a broadcast.
        Assert.Equal((true, 1L, false), (ack.Accepted, ack.AssignedSeq, ack.WasDuplicate));
        Assert.Empty(r.Drain("c1"));
        var op = Assert.Single(r.Drain("c2")).ReadPayload<CellEditOp>()!;
        // The copy broadcast to c2 carries the seq, author client id and author SID that the
        // service stamped on it.
        Assert.Equal((1L, "op-1", "c1", "S-1-5-21-c1"), (op.Seq, op.ClientOpId, op.AuthorClientId, op.AuthorUserSid));

        var again = r.Send("c1", Methods.SubmitCellOp, r.Op("c1", "op-1"))!.ReadPayload<SubmitCellOpAck>()!;
        // Resending the same ClientOpId returns the original seq 1 marked as a duplicate. It is
        // not broadcast again and not journaled again.
        Assert.Equal((true, 1L, true), (again.Accepted, again.AssignedSeq, again.WasDuplicate));
        Assert.Empty(r.Drain("c2"));
        Assert.Single(r.Room.Journal.Scan().OfType<OpJournalLine>());
    }

    [Fact]
    public void CatchUp_pages_the_ops_after_the_last_seen_seq()
    {
        using var r = new ServiceRoom();
        r.Connect("c1");
        // Ops on rows 1 to 3 get seqs 1 to 3.
        for (int i = 1; i <= 3; i++) r.Send("c1", Methods.SubmitCellOp, r.Op("c1", $"op-{i}", row: i));

        // Asks for ops after seq 1 with a page cap of one. Only seq 2 comes back, HasMore is set,
        // and CurrentSeq reports 3 so the client knows how far it still has to go.
        var first = r.Send("c1", Methods.CatchUp, new CatchUpRequest(r.RoomKey, "c1", 1, 1, 1))!.ReadPayload<CatchUpResponse>()!;
        Assert.Equal([2L], first.Ops.Select(o => o.Seq));
        Assert.Equal((true, false, 3L), (first.HasMore, first.ReloadRequired, first.CurrentSeq));

        // Continuing after seq 2 with a larger cap returns the last op and clears HasMore.
        var rest = r.Send("c1", Methods.CatchUp, new CatchUpRequest(r.RoomKey, "c1", 1, 2, 10))!.ReadPayload<CatchUpResponse>()!;
        Assert.Equal([3L], rest.Ops.Select(o => o.Seq));
        Assert.False(rest.HasMore);
    }

    [Fact]
    public void LeaveRoom_updates_the_others_presence_and_unregisters_the_client()
    {
        using var r = new ServiceRoom();
        r.Connect("c1");
        r.Connect("c2");
        r.Drain("c1");

        // LeaveRoom has no direct reply. The remaining client gets a presence event with one
        // editor, and the leaver gets nothing.
        Assert.Null(r.Send("c1", Methods.LeaveRoom, new LeaveRoomRequest(r.RoomKey, "c1")));
        Assert.Equal(1, Assert.Single(r.Drain("c2")).ReadPayload<RoomPresenceEvent>()!.ActiveEditorCount);
        Assert.Empty(r.Drain("c1"));
        Assert.Equal(1, r.Room.Actor.ActiveEditorCount);

        r.Send("c2", Methods.LeaveRoom, new LeaveRoomRequest(r.RoomKey, "c2"));
        // Once every client has left, the room reports that no clients are connected.
        Assert.False(r.Room.HasConnectedClients);
    }

    [Fact]
    public void A_request_still_queued_when_the_room_is_disposed_is_cancelled()
    {
        using var r = new ServiceRoom();
        r.Connect("c1");
        using var started = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // Keeps the actor busy with a job that blocks until it is released. Waiting on started
        // makes sure the job is running before the CatchUp is queued behind it.
        _ = Task.Run(() => r.Room.OnActor("busy", () => { started.Set(); release.Wait(); }));
        started.Wait();
        var queued = r.Room.DispatchAsync(ProtocolEnvelope.Create(Methods.CatchUp, new CatchUpRequest(r.RoomKey, "c1", 1, 0, 10)),
            new AuthorIdentity("S-1-5-21-c1", @"CORP\c1"), "c1", CancellationToken.None);

        // Releases the busy job after one second, which lets Dispose run while the CatchUp is
        // still waiting in the queue. Without the timer the busy job would never end.
        using var timer = new Timer(_ => release.Set(), null, 1000, Timeout.Infinite);
        r.Room.Dispose();
        // The task is checked right after Dispose returns, so Dispose has already cancelled the
        // queued request by then.
        Assert.True(queued.IsCanceled);
    }

    /// <summary>
    /// With no pending op the canonical file holds everything, so the last leaver flags eviction.
    /// With one acked op still outside the file, it does not.
    /// </summary>
    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void The_last_leaver_flags_eviction_only_when_the_canonical_file_holds_every_op(bool pendingOp, bool evicted)
    {
        using var s = new ServiceScratch();
        var actor = s.NewActor(out _);
        var handler = ServiceScratch.Ready(actor, "c1");
        if (pendingOp) ServiceScratch.Ack(handler, s.Op("c1", "op-1"));

        var left = handler.Handle(ProtocolEnvelope.Create(Methods.LeaveRoom, new LeaveRoomRequest(s.RoomKey, "c1")));
        Assert.Equal(evicted, left.RoomEvicted);
        // In both cases the presence broadcast shows zero editors.
        Assert.Equal(0, Assert.Single(left.Broadcasts).ReadPayload<RoomPresenceEvent>()!.ActiveEditorCount);
    }

    [Fact]
    public void A_request_for_another_client_or_room_is_refused_with_AccessDenied()
    {
        using var r = new ServiceRoom();
        r.Connect("c1");

        // Sent on c1's connection but in c2's name. The CatchUp below uses a room key made of 64
        // 'a's, which is not this room's key.
        var foreignClient = r.Send("c1", Methods.SubmitCellOp, r.Op("c2", "op-1"), "corr-x")!;
        var foreignRoom = r.Send("c1", Methods.CatchUp, new CatchUpRequest(new string('a', 64), "c1", 1, 0, 10))!;
        foreach (var refused in new[] { foreignClient, foreignRoom })
            Assert.Equal(ErrorCodes.AccessDenied, refused.Error!.Code);
        // The correlation id is echoed even when the reply is an error.
        Assert.Equal("corr-x", foreignClient.CorrelationId);
        // No seq was assigned, so the refused op never reached the sequencer.
        Assert.Equal(0, r.Room.Actor.CurrentSeq);
    }
}
