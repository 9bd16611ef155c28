/*
 * Decides when a requested peer reload may run: only while one is pending, after local edits have
 * been quiet for the quiet window, and once the floor has passed since the last completed reload.
 */
using System;
namespace ZallaVan.AddIn;
/// <summary>Defers a peer reload until idle, with a floor against thrash.</summary>
public sealed class IdleReloadGate
{
    private readonly TimeProvider _clock;
    private readonly TimeSpan _quiet, _floor;
    private DateTimeOffset? _lastLocalEdit;
    /// <summary>
    /// MinValue makes the floor count as elapsed before any reload has completed.
    /// </summary>
    private DateTimeOffset _lastPeerReload = DateTimeOffset.MinValue;
    private bool _pending;
    public IdleReloadGate(TimeProvider? clock = null)
        : this(clock, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10)) { }
    public IdleReloadGate(TimeProvider? clock, TimeSpan quiet, TimeSpan floor)
    {
        _clock = clock ?? TimeProvider.System; _quiet = quiet; _floor = floor;
    }
    public void PeerReloadRequired() => _pending = true;
    public void OnLocalEdit() => _lastLocalEdit = _clock.GetUtcNow();
    public void OnPeerReloadCompleted() { _pending = false; _lastPeerReload = _clock.GetUtcNow(); }
    public bool IsReloadDue()
    {
        if (!_pending) return false;
        var now = _clock.GetUtcNow();
        // With the defaults, an edit at t=5s holds a pending reload until t=7s.
        bool localQuiet = _lastLocalEdit is null || now - _lastLocalEdit.Value >= _quiet;
        bool floorElapsed = now - _lastPeerReload >= _floor;
        return localQuiet && floorElapsed;
    }
}
