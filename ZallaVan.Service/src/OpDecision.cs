using ZallaVan.Protocol;

namespace ZallaVan.Service;

/// <summary>
/// The actor's answer to one SubmitCellOp: <paramref name="Ack"/> for the sender,
/// <paramref name="Broadcast"/> for the other clients when the op was journaled, and
/// <paramref name="Held"/> when the op waits for a swap and is answered later.
/// </summary>
public sealed record OpDecision(SubmitCellOpAck? Ack, CellEditOp? Broadcast, bool Held)
{
    /// <summary>A refused op: a not-accepted ack with the reason and the room's layout.</summary>
    public static OpDecision Reject(SubmitCellOpRequest request, string reason, long layoutVersion) =>
        new(new SubmitCellOpAck(request.RoomKey, request.ClientOpId, false, reason, 0, layoutVersion, false), null, false);
}

/// <summary>A held op's decision, addressed to the client that sent it.</summary>
public sealed record RoutedOpDecision(string ClientInstanceId, OpDecision Decision, string? CorrelationId);

/// <summary>
/// The actor's answer to a CommitReady; <paramref name="Response"/> is null while the commit is
/// <see cref="CommitOutcome.Swapping"/> and answered when the swap settles.
/// </summary>
public sealed record CommitDecision(CommitOutcome Outcome, CommitReadyResponse? Response);
