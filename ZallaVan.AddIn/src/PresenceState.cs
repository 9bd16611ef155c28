using ZallaVan.Protocol;

namespace ZallaVan.AddIn;

/// <summary>
/// Who else is editing the room, as the presence pane shows it. Owned by the main thread; the
/// pipe thread only coalesces notifications into a <see cref="PendingPresenceSnapshot"/>.
/// </summary>
public sealed class PresenceState
{
    private readonly string _selfClientInstanceId;
    private int _activeEditorCount = 1;
    private IReadOnlyList<ActiveEditor> _roster = Array.Empty<ActiveEditor>();

    /// <summary>The peers the user dismissed the pane for; null while it is not dismissed.</summary>
    private string? _dismissedPeers;

    public PresenceState(string selfClientInstanceId)
    {
        _selfClientInstanceId = selfClientInstanceId;
    }

    /// <summary>
    /// Folds a notification into the one still pending: the latest count wins, and a
    /// notification without a roster keeps the roster of the earlier one.
    /// </summary>
    public static PendingPresenceSnapshot Coalesce(
        PendingPresenceSnapshot? pending, int activeEditorCount, IReadOnlyList<ActiveEditor>? activeEditors)
    {
        return new PendingPresenceSnapshot(activeEditorCount, activeEditors ?? pending?.ActiveEditors);
    }

    /// <summary>
    /// Takes a pending snapshot. A null roster keeps the current one. A dismissed pane shows
    /// again once the set of peers differs from the one it was dismissed for.
    /// </summary>
    public void Apply(int activeEditorCount, IReadOnlyList<ActiveEditor>? activeEditors)
    {
        _activeEditorCount = activeEditorCount;
        if (activeEditors is not null)
        {
            _roster = activeEditors;
        }

        if (_dismissedPeers is not null && _dismissedPeers != PeersKey())
        {
            _dismissedPeers = null;
        }
    }

    /// <summary>The other editors of the room: the roster without this client.</summary>
    public IReadOnlyList<ActiveEditor> Peers => _roster
        .Where(e => !string.Equals(e.ClientInstanceId, _selfClientInstanceId, StringComparison.Ordinal))
        .ToList();

    /// <summary>
    /// The pane is shown while the room has other editors, by count and by roster, and the user
    /// has not dismissed it for these peers.
    /// </summary>
    public bool ShouldShow => _dismissedPeers is null && _activeEditorCount > 1 && Peers.Count > 0;

    /// <summary>Hides the pane until the set of peers changes.</summary>
    public void Dismiss()
    {
        _dismissedPeers = PeersKey();
    }

    private string PeersKey() => string.Join("\n", Peers.Select(p => p.ClientInstanceId).OrderBy(id => id, StringComparer.Ordinal));
}
