using ZallaVan.Protocol;

namespace ZallaVan.Service;

// Maps one well-formed envelope to its handler, returning zero, one or several response envelopes.
public sealed class RoomMessageHandler
{
    /// <summary>
    /// The handler is built for one joined pipe, so every request is checked against this actor and
    /// this client identity.
    /// </summary>
    private readonly RoomActor _actor;
    private readonly string _clientInstanceId; // identity of the client this room's pipe is serving
    private readonly string _authorSid;
    private readonly string _authorDisplayName;

    public RoomMessageHandler(RoomActor actor, string clientInstanceId, string authorSid, string authorDisplayName)
    {
        _actor = actor;
        _clientInstanceId = clientInstanceId;
        _authorSid = authorSid;
        _authorDisplayName = authorDisplayName;
    }

    public DispatchResult Handle(ProtocolEnvelope request)
    {
        // Validation runs before dispatch, so a malformed envelope throws and never reaches a
        // payload read.
        request.Validate();

        return request.Method switch
        {
            "JoinRoom" => Join(Payload<JoinRoomRequest>(request)),
            "ClientReady" => ClientReady(Payload<ClientReadyNotice>(request)),
            "LeaveRoom" => LeaveRoom(Payload<LeaveRoomRequest>(request)),
            "CatchUp" => CatchUp(request.Method, Payload<CatchUpRequest>(request)),
            "SubmitCellOp" => SubmitCellOp(request, Payload<SubmitCellOpRequest>(request)),
            "CommitReady" => CommitReady(request, Payload<CommitReadyRequest>(request)),
            _ => throw new ProtocolException($"Unknown method {request.Method}.")
        };
    }

    // A commit's swap finished: build its CommitReady reply and CommitCompleted broadcast.
    public SwapDispatchResult CompleteSwap(string commitId)
        => ToDispatch(_actor.OnSwapCompleted(commitId));

    /// <summary>
    /// An abort may still settle as success or quarantine the room, so the caller must branch on
    /// the result and not assume a rollback.
    /// </summary>
    public SwapDispatchResult AbortSwap(string commitId, SwapFailure failure)
        => ToDispatch(_actor.OnSwapFailed(commitId, failure));

    // Translates an actor-level swap outcome into the envelopes to send.
    public SwapDispatchResult ToDispatch(SwapCompletion completion) => FromCompletion(completion);

    public SwapDispatchResult ToDispatch(SwapAbortResult abort)
    {
        // Quarantine: surface the sender's own rejection, send still-held work back as rejections,
        // and leave nothing to broadcast.
        if (abort.Quarantined)
        {
            // Held mutations are still rejected back to their senders here, but their broadcasts
            // are dropped, because a quarantined room must not announce ops.
            return new SwapDispatchResult(
                abort.Response is null ? null : Reply("CommitReady", abort.Response),
                [],
                HeldRejections(abort.FlushedOps),
                Quarantined: true);
        }

        // The swap finalized as success after all — treat it exactly like a completed swap.
        if (abort.FinalizedAsSuccess)
        {
            // Only a finalized-as-success abort is expected to carry a Completion; the
            // null-forgiving access relies on that pairing.
            return FromCompletion(abort.Completion!);
        }

        // On a plain rollback the flushed ops are both broadcast and acknowledged: each held op
        // can yield a broadcast, a rejection, or both.
        return new SwapDispatchResult(
            abort.Response is null ? null : Reply("CommitReady", abort.Response),
            FlushedBroadcasts(abort.FlushedOps),
            HeldRejections(abort.FlushedOps),
            Quarantined: false);
    }

    private DispatchResult Join(JoinRoomRequest request)
    {
        RequireClient(request.ClientInstanceId);
        // JoinRoom carries no room key, so only the client identity can be checked before the room
        // key is known to the client.
        return new DispatchResult(Reply("JoinRoom", _actor.Join()), [], SwapJob: null, RoomEvicted: false);
    }

    private DispatchResult ClientReady(ClientReadyNotice notice)
    {
        // A client announcing itself: no direct reply, only the fresh RoomPresence as a response.
        RequireRoomAndClient(notice.RoomKey, notice.ClientInstanceId);
        // The roster uses the pipe's own identity and display name, not values from the notice,
        // which has already been checked to match.
        PresenceResult result = _actor.ClientReady(_clientInstanceId, ShortUserName(_authorDisplayName));
        return new DispatchResult(null, [Reply("RoomPresence", result.Presence)], null, false);
    }

    // Every non-JoinRoom request must address the room and identity this pipe's client joined as.
    private void RequireRoomAndClient(string roomKey, string clientInstanceId)
    {
        if (!string.Equals(roomKey, _actor.RoomKey, StringComparison.Ordinal))
        {
            throw new ProtocolException("room key does not match the joined room");
        }

        RequireClient(clientInstanceId);
    }

    // A room's pipe serves exactly one client: every request must carry that client's identity.
    private void RequireClient(string clientInstanceId)
    {
        if (!string.Equals(clientInstanceId, _clientInstanceId, StringComparison.Ordinal))
        {
            throw new ProtocolException("client identity does not match the joined pipe");
        }
    }

    // `DOMAIN\user` shows as just `user` in the presence roster; an empty label shows as "Unknown".
    private static string ShortUserName(string authorDisplayName)
    {
        // Trimming first means "  DOMAIN\bob " yields "bob", while "DOMAIN\" leaves an empty name
        // that becomes "Unknown".
        string name = authorDisplayName.Trim();
        int slash = name.LastIndexOf('\\');
        if (slash >= 0)
        {
            name = name[(slash + 1)..];
        }

        return string.IsNullOrWhiteSpace(name) ? "Unknown" : name;
    }

    private DispatchResult LeaveRoom(LeaveRoomRequest request)
    {
        RequireRoomAndClient(request.RoomKey, request.ClientInstanceId);
        PresenceResult result = _actor.ClientLeft(_clientInstanceId);
        // Evicted tells the host the last client has gone, so it can tear the room down after
        // sending the presence update.
        return new DispatchResult(null, [Reply("RoomPresence", result.Presence)], null,
            result.RoomEvicted);
    }

    private DispatchResult CatchUp(string method, CatchUpRequest request)
    {
        RequireRoomAndClient(request.RoomKey, request.ClientInstanceId);
        return new DispatchResult(Reply(method, _actor.CatchUp(request)), [], SwapJob: null, RoomEvicted: false);
    }

    private DispatchResult SubmitCellOp(ProtocolEnvelope request, SubmitCellOpRequest op)
    {
        RequireRoomAndClient(op.RoomKey, op.ClientInstanceId);
        OpDecision decision = _actor.SubmitCellOp(op, _authorSid, _authorDisplayName, request.CorrelationId);
        // A held mutation's answer is sent later, when the swap settles — see HeldRejections.
        if (decision.Held)
        {
            // Nothing is sent now, not even an ack; the answer comes as a routed rejection from
            // ToDispatch once the swap settles.
            return new DispatchResult(null, [], SwapJob: null, RoomEvicted: false);
        }

        // An op that is acked but not broadcast, such as a duplicate, still answers its sender.
        ProtocolEnvelope[] responses = decision.Broadcast is null
            ? []
            : [Reply("SubmitCellOp", decision.Broadcast)];
        return new DispatchResult(Reply(request.Method, decision.Ack), responses, null, false);
    }

    private DispatchResult CommitReady(ProtocolEnvelope request, CommitReadyRequest commit)
    {
        RequireRoomAndClient(commit.RoomKey, commit.ClientInstanceId);
        CommitDecision decision = _actor.CommitReady(commit);

        // A swapping commit is not answered here: its queued SwapJob goes to the host to run
        // off-thread, and the answer follows later.
        if (decision.Outcome == CommitOutcome.Swapping)
        {
            // The dequeue must follow the Swapping decision from the same CommitReady call, so the
            // job handed to the host is the one this commit queued.
            return new DispatchResult(
                Reply: null,
                Broadcasts: [],
                SwapJob: _actor.DequeueSwapJob(),
                RoomEvicted: false);
        }

        return new DispatchResult(Reply(request.Method, decision.Response), [], null, false);
    }

    private static SwapDispatchResult FromCompletion(SwapCompletion completion)
    {
        ProtocolEnvelope ready = Reply("CommitReady", completion.Response);
        ProtocolEnvelope broadcast = Reply("CommitCompleted", completion.Event);
        return new SwapDispatchResult(ready, [broadcast], HeldRejections(completion.HeldResolutions), false);
    }

    // Each flushed interstitial mutation becomes its own rejection envelope, routed back to just
    // the client whose `SubmitCellOp` was held.
    private static IReadOnlyList<RoutedEnvelope> HeldRejections(IReadOnlyList<RoutedOpDecision> decisions)
    {
        // Decisions without an Ack produce no envelope, so the list can be shorter than the number
        // of flushed ops.
        return decisions.Where(d => d.Decision.Ack is not null).Select(d =>
        {
            ProtocolEnvelope envelope = ProtocolEnvelope.Create("SubmitCellOp", d.Decision.Ack);
            // Echo the held mutation's own `CorrelationId`.
            if (!string.IsNullOrWhiteSpace(d.CorrelationId))
            {
                envelope = envelope with { CorrelationId = d.CorrelationId };
            }

            return new RoutedEnvelope(d.ClientInstanceId, envelope);
        }).ToList();
    }

    private static IReadOnlyList<ProtocolEnvelope> FlushedBroadcasts(IReadOnlyList<RoutedOpDecision> decisions)
    {
        return decisions.Where(d => d.Decision.Broadcast is not null)
            .Select(d => Reply("SubmitCellOp", d.Decision.Broadcast!)).ToList();
    }

    private static T Payload<T>(ProtocolEnvelope request)
    {
        // A payload that deserializes to null is a protocol error rather than an empty request.
        T? value = request.ReadPayload<T>();
        if (value is null)
        {
            throw new ProtocolException($"Envelope for {request.Method} is missing its {typeof(T).Name} payload.");
        }

        return value;
    }

    private static ProtocolEnvelope Reply(string method, object payload) => ProtocolEnvelope.Create(method, payload);
}
