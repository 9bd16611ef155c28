using System.Collections.Generic;
using ZallaVan.Protocol;

namespace ZallaVan.Service;

/// <summary>
/// Completion of an acknowledged swap: the response for the caller, the
/// completion event, and <paramref name="HeldResolutions"/>, the resolved
/// operations that were held while the swap was in flight.
/// </summary>
public sealed record SwapCompletion(
    CommitReadyResponse Response,
    CommitCompletedEvent Event,
    IReadOnlyList<RoutedOpDecision> HeldResolutions);

/// <summary>
/// Result of an abort. <paramref name="FinalizedAsSuccess"/> means the swap
/// completed despite the abort, with <paramref name="Completion"/> holding
/// its completion. <paramref name="FlushedOps"/> are the resolved routings
/// of operations that were held. <paramref name="Quarantined"/> flags that
/// the file was quarantined. <paramref name="CommitId"/> identifies the
/// aborted commit, or is null when there was none.
/// </summary>
public sealed record SwapAbortResult(
    CommitReadyResponse Response,
    bool FinalizedAsSuccess,
    SwapCompletion? Completion,
    IReadOnlyList<RoutedOpDecision> FlushedOps,
    bool Quarantined,
    string? CommitId = null);

/// <summary>
/// Result of an editor departure. <paramref name="Presence"/> is the record
/// to broadcast. <paramref name="WasLastEditor"/> means the departed client
/// was the last editor of its file. <paramref name="RoomEvicted"/> means the
/// last client left the room.
/// </summary>
public sealed record PresenceResult(
    RoomPresenceEvent Presence,
    bool WasLastEditor,
    bool RoomEvicted);
