/*
 * Drives `IdleReloadGate` with a settable clock to pin its timing. A reload becomes due only after
 * a peer asks for one, once local edits have been quiet for two seconds and ten seconds have
 * passed since the last completed reload.
 */
namespace ZallaVan.AddIn.Tests;

public class RulesReloadGateTests
{
    /// <summary>
    /// A `TimeProvider` whose time moves only when the test changes `Now`.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = new(2026, 1, 5, 9, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public void Reload_waits_for_two_quiet_seconds_and_ten_seconds_after_the_last_reload()
    {
        var clock = new Clock();
        var gate = new IdleReloadGate(clock);
        Assert.False(gate.IsReloadDue());

        // With no local edit and no earlier reload, the request is due at once.
        gate.PeerReloadRequired();
        Assert.True(gate.IsReloadDue());

        gate.OnLocalEdit();
        // The local edit restarts the quiet period: 1.9 seconds is not enough, 2.0 is. Asking
        // twice shows that checking does not consume the request.
        clock.Now += TimeSpan.FromSeconds(1.9);
        Assert.False(gate.IsReloadDue());
        clock.Now += TimeSpan.FromSeconds(0.1);
        Assert.True(gate.IsReloadDue());
        Assert.True(gate.IsReloadDue());

        // Completion clears the request. Even though edits have been quiet for a long time, the
        // new request waits until ten seconds after this completion: 9 seconds fails and 10
        // passes.
        gate.OnPeerReloadCompleted();
        Assert.False(gate.IsReloadDue());
        gate.PeerReloadRequired();
        clock.Now += TimeSpan.FromSeconds(9);
        Assert.False(gate.IsReloadDue());
        clock.Now += TimeSpan.FromSeconds(1);
        Assert.True(gate.IsReloadDue());
    }
}
