using ZallaVan.Protocol;

namespace ZallaVan.AddIn;

/// <summary>
/// A presence update waiting for the main-thread pump: the room's editor count and the roster
/// of editors, which is null when no notification so far carried one.
/// </summary>
public sealed record PendingPresenceSnapshot(
    int ActiveEditorCount,
    IReadOnlyList<ActiveEditor>? ActiveEditors);
