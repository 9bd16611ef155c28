/*
 * Checks how presence updates are merged and when the peers pane is shown. `Coalesce` folds a new
 * editor count and an optional roster into the previous state. A `PresenceState` built for "me"
 * applies updates, lists peers without itself, and keeps a dismissal until the set of editors
 * changes.
 */
using ZallaVan.Protocol;

namespace ZallaVan.AddIn.Tests;

public class PresenceStateTests
{
    private static readonly ActiveEditor Self = new("me", "Me");
    private static readonly ActiveEditor Ann = new("ann-pc", "Ann");
    private static readonly ActiveEditor Bob = new("bob-pc", "Bob");

    [Fact]
    public void Coalesce_keeps_the_latest_count_and_the_last_roster_sent()
    {
        // A null roster means "no new roster", so the second call keeps `[Self, Ann]` while taking
        // the new count of 3.
        var first = PresenceState.Coalesce(null, 2, new[] { Self, Ann });
        var second = PresenceState.Coalesce(first, 3, null);

        Assert.Equal(3, second.ActiveEditorCount);
        Assert.Equal(new[] { Self, Ann }, second.ActiveEditors);
        // With no earlier state and no roster, the roster stays null rather than becoming empty.
        Assert.Null(PresenceState.Coalesce(null, 1, null).ActiveEditors);
        Assert.Equal(new[] { Bob }, PresenceState.Coalesce(second, 2, new[] { Bob }).ActiveEditors);
    }

    [Fact]
    public void Pane_lists_peers_without_self_and_a_dismissal_holds_until_the_roster_changes()
    {
        var state = new PresenceState("me");
        // Only the local editor is present, so there are no peers and nothing to show.
        state.Apply(1, new[] { Self });
        Assert.False(state.ShouldShow);

        state.Apply(2, new[] { Self, Ann });
        Assert.Equal(new[] { Ann }, state.Peers);
        Assert.True(state.ShouldShow);

        // After dismissal, neither a null roster nor the same editors in a different order (`Ann,
        // Self`) counts as a change, so the pane stays hidden.
        state.Dismiss();
        state.Apply(2, null);
        state.Apply(2, new[] { Ann, Self });
        Assert.False(state.ShouldShow);
        Assert.Equal(new[] { Ann }, state.Peers);

        // Bob joining changes the set, so the pane comes back and lists both peers in roster
        // order.
        state.Apply(3, new[] { Self, Ann, Bob });
        Assert.True(state.ShouldShow);
        Assert.Equal(new[] { Ann, Bob }, state.Peers);
    }
}
