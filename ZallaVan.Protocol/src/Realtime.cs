using System.Collections.Generic;

namespace ZallaVan.Protocol;

/// <summary>
/// Fan-out payload delivered to clients when the room's active-editor count changes
/// (a client connects or disconnects). UI surfaces ("N editors") subscribe to this
/// to update the badge without polling.
///
/// See Specs/RealTimeEdits.md §7.2.1.
/// </summary>
public sealed record RoomPresenceEvent(
    string RoomKey,
    int ActiveEditorCount,
    IReadOnlyList<ActiveEditor>? ActiveEditors = null);

/// <summary>
/// Request body for the catch-up endpoint. Returns the full layout (metadata + all
/// sheets with full data — the same shape as the initial hydrate payload) when a
/// structural mutation has happened since the client's last-seen version, or an
/// incremental op-rebase payload when only cell-level ops have been applied.
///
/// <para>Reconnect algorithm:</para>
/// <list type="number">
///   <item>Client loses its pipe connection, holds <c>(LastSeenLayoutVersion, LastSeenSeq)</c>.</item>
///   <item>Client calls catch-up with that pair.</item>
///   <item>If <c>CatchUpResponse.ReloadRequired == false</c>, client applies each op in
///         order and resumes reading the pipe.</item>
///   <item>If <c>CatchUpResponse.ReloadRequired == true</c>, client fetches a fresh
///         copy of the room's base file and re-applies any in-flight local-only edits.</item>
/// </list>
///
/// <para>See Specs/RealTimeEdits.md §7.3 + §6.5.</para>
/// </summary>
public sealed record CatchUpRequest(
    string RoomKey,
    string ClientInstanceId,
    long LastSeenLayoutVersion,
    long LastSeenSeq,
    int MaxOpsPerPage);

/// <summary>
/// Server response to <see cref="CatchUpRequest"/>.
/// </summary>
/// <param name="RoomKey">Composite room key of the shared session.</param>
/// <param name="CurrentLayoutVersion">Authoritative room layout version after catch-up.</param>
/// <param name="CurrentSeq">Authoritative op-log watermark after catch-up.</param>
/// <param name="BaseFileSha256">Server's recorded file hash; clients compare to detect drift.</param>
/// <param name="ActiveEditorCount">Number of editors currently in the room.</param>
/// <param name="ReloadRequired">
/// True when a structural mutation invalidated the client's last-seen version.
/// In that case the ops list is empty and the client must do a full hydrate.
/// </param>
/// <param name="HasMore">True if more pages remain. Client should re-call with the new LastSeenSeq.</param>
/// <param name="Ops">Ops to apply in order.</param>
/// <param name="BaseSnapshotSeq">
/// Watermark at the moment the room's base snapshot was last refreshed.
/// Overlapping clients compare this against their own opening watermark to
/// detect pre-existing diffs between their local snapshot and the room's
/// authoritative base. Defaults to 0 for clients built before this field
/// was introduced.
/// </param>
public sealed record CatchUpResponse(
    string RoomKey,
    long CurrentLayoutVersion,
    long CurrentSeq,
    string BaseFileSha256,
    int ActiveEditorCount,
    bool ReloadRequired,
    bool HasMore,
    IReadOnlyList<CellEditOp> Ops,
    long BaseSnapshotSeq = 0);
