using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZallaVan.Protocol;

/// <summary>
/// Request to join a room, identified by share name and relative path.
/// </summary>
public sealed record JoinRoomRequest(
    string ShareName,
    string RelativePath,
    string ClientInstanceId);

/// <summary>
/// Response from the server after a JoinRoomRequest. Contains the room's
/// current state.
/// </summary>
public sealed record JoinRoomResponse(
    string RoomKey,
    long BaseLayoutVersion,
    long BaseSnapshotSeq,
    string BaseFileSha256,
    long CurrentLayoutVersion,
    long CurrentSeq,
    int ActiveEditorCount,
    bool CanonicalFileStale,
    bool HasPendingOps,
    LicenseNotice? LicenseNotice = null,
    IReadOnlyList<ActiveEditor>? ActiveEditors = null);

/// <summary>An editor currently in the room.</summary>
public sealed record ActiveEditor(
    string ClientInstanceId,
    string UserName);

/// <summary>
/// License state notice from the server.
/// </summary>
public sealed record LicenseNotice(
    string State,
    int DaysRemaining,
    DateTimeOffset ExpiresUtc,
    string Message);

/// <summary>
/// Client declares it is ready to attach to the room.
/// </summary>
public sealed record ClientReadyNotice(
    string RoomKey,
    string ClientInstanceId);

/// <summary>
/// Request to leave the room.
/// </summary>
public sealed record LeaveRoomRequest(
    string RoomKey,
    string ClientInstanceId);
