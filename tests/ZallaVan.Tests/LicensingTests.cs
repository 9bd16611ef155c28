/*
 * Covers `LicenseManager` and `LicenseCrypto` with a settable clock, an auditor that records event
 * ids, a temp root and a fresh signing key pair. The trial is persisted under the root and read
 * back by later managers. Paid keys are signed payloads that must match the server's domain and
 * machine and that cap concurrent seats. Verification rejects keys that are altered, signed with
 * another key, wrongly prefixed or extended, and an unreadable key file evaluates as invalid.
 */
using ZallaVan.Licensing;

namespace ZallaVan.Tests;

public sealed class LicensingTests : IDisposable
{
    private sealed class TestClock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private sealed class Auditor : ILicenseAuditor
    {
        /// <summary>
        /// Keeps only the event ids; level and message are dropped.
        /// </summary>
        public List<int> Ids { get; } = new();
        public void Audited(LicenseAuditLevel level, int eventId, string message) => Ids.Add(eventId);
    }

    private static readonly DateTimeOffset Day0 = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly ServerIdentity Server = new() { Domain = "corp.test", MachineHash = "ABC123" };
    private readonly string _root = Path.Combine(Path.GetTempPath(), "zv-lic-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Generated per test instance, so keys signed here verify only against this public key.
    /// </summary>
    private readonly (string Public, string Private) _keys = LicenseCrypto.GenerateKeyPair();
    private readonly TestClock _clock = new(Day0);
    private readonly Auditor _auditor = new();

    public LicensingTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Each call builds a new manager on the same root, which is how the tests check that state
    /// survives a restart.
    /// </summary>
    private LicenseManager Manager() =>
        new(_root, _auditor, _clock, _keys.Public, registryStamp: false);

    /// <summary>
    /// Signs a payload valid for 365 days from `Day0`. Domain, machine and seat count can be
    /// overridden to produce keys that do not match `Server`.
    /// </summary>
    private string Key(string domain = "corp.test", string machine = "ABC123", int seats = 2) =>
        LicenseCrypto.Sign(new LicensePayload
        {
            LicenseId = "L-1", Customer = "Test Co", Domain = domain, MachineHash = machine, MaxSessions = seats,
            IssuedUtc = Day0, ExpiresUtc = Day0.AddDays(365),
        }, _keys.Private);

    [Fact]
    public void Trial_starts_once_warns_has_grace_then_refuses_joins()
    {
        var manager = Manager();
        var first = manager.Evaluate();
        Assert.Equal(LicenseState.TrialActive, first.State);
        Assert.True(first.IsTrial);
        Assert.Equal(Day0.AddDays(LicenseManager.TrialDays), first.ExpiresUtc);
        // During an active trial, joins are allowed and there is no notice.
        Assert.Null(manager.CheckJoinAllowed("room", "c1"));
        Assert.Null(manager.GetNotice());

        // A new manager on the same root finds the persisted trial instead of starting another.
        _clock.Now = Day0.AddDays(24);
        Assert.Equal(LicenseState.TrialActive, Manager().Evaluate().State);
        // The second manager found the stored trial, so only one `TrialStarted` event was audited.
        Assert.Single(_auditor.Ids, EventIds.TrialStarted);

        _clock.Now = Day0.AddDays(26);
        var warning = manager.GetNotice()!;
        Assert.Equal(nameof(LicenseState.ExpiringSoon), warning.State);
        // At day 26 the trial still has four days left and warns. At day 31 it is past expiry but
        // in grace with two days left, and joins still work. At day 33 it is expired, shows no
        // notice and refuses joins.
        Assert.Equal(4, warning.DaysRemaining);

        _clock.Now = Day0.AddDays(31);
        var grace = manager.GetNotice()!;
        Assert.Equal(nameof(LicenseState.GracePeriod), grace.State);
        Assert.Equal(2, grace.DaysRemaining);
        Assert.Null(manager.CheckJoinAllowed("room", "c1"));

        _clock.Now = Day0.AddDays(33);
        Assert.Equal(LicenseState.Expired, manager.Evaluate().State);
        Assert.Null(manager.GetNotice());
        Assert.Equal(JoinDenialReason.ExpiredOrInvalid, manager.CheckJoinAllowed("room", "c1"));
    }

    [Fact]
    public void A_rolled_back_clock_does_not_extend_the_trial()
    {
        Manager().Evaluate();
        _clock.Now = Day0.AddDays(34);
        // Day 34 is past the trial and its grace.
        Assert.Equal(LicenseState.Expired, Manager().Evaluate().State);

        // Moving the clock back to day 10 still evaluates as expired and audits a clock anomaly,
        // so turning time back does not restore the trial.
        _clock.Now = Day0.AddDays(10);
        var rolledBack = Manager();
        Assert.Equal(LicenseState.Expired, rolledBack.Evaluate().State);
        Assert.Contains(EventIds.ClockAnomaly, _auditor.Ids);
    }

    [Fact]
    public void Paid_key_is_bound_to_domain_and_machine_and_limits_seats()
    {
        var manager = Manager();
        manager.SetFingerprintForTests(Server);
        Assert.Throws<InvalidLicenseException>(() => manager.SetLicenseKey(Key(domain: "other.test")));
        Assert.Throws<InvalidLicenseException>(() => manager.SetLicenseKey(Key(machine: "FFFF")));
        // All three keys are refused, and none of them is written to license.key.
        Assert.Throws<InvalidLicenseException>(() => manager.SetLicenseKey(Key(domain: "")));
        Assert.False(File.Exists(Path.Combine(_root, "license.key")));

        manager.SetLicenseKey(Key(seats: 2));
        var snapshot = manager.Evaluate();
        Assert.Equal(LicenseState.LicensedActive, snapshot.State);
        Assert.False(snapshot.IsTrial);
        Assert.Equal("2", manager.MaxSeatsText());

        manager.AcquireSeat("room", "c1");
        manager.AcquireSeat("room", "c2");
        // With two seats held, a third client is refused. A client that already holds a seat is
        // allowed, and releasing one seat lets the third client in.
        Assert.Equal(JoinDenialReason.LimitReached, manager.CheckJoinAllowed("room", "c3"));
        Assert.Null(manager.CheckJoinAllowed("room", "c2"));
        manager.ReleaseSeat("room", "c1");
        Assert.Null(manager.CheckJoinAllowed("room", "c3"));

        // Moved to another server, the stored key no longer evaluates as valid.
        var moved = Manager();
        // A new manager reads the stored key from the same root, but the fingerprint no longer
        // matches, so the state is `Invalid` and joins are refused.
        moved.SetFingerprintForTests(Server with { MachineHash = "FFFF" });
        Assert.Equal(LicenseState.Invalid, moved.Evaluate().State);
        Assert.Equal(JoinDenialReason.ExpiredOrInvalid, moved.CheckJoinAllowed("room", "c1"));
    }

    [Fact]
    public void Verify_rejects_tampered_foreign_and_malformed_keys()
    {
        var key = Key();
        Assert.Equal("corp.test", LicenseCrypto.Verify(key, _keys.Public)!.Domain);
        // Changes one character just past the prefix, so the signed content no longer matches.
        var at = LicenseCrypto.LicensePrefix.Length + 5;
        var tampered = key[..at] + (key[at] == 'A' ? 'B' : 'A') + key[(at + 1)..];
        Assert.Null(LicenseCrypto.Verify(tampered, _keys.Public));
        Assert.Null(LicenseCrypto.Verify(key, LicenseCrypto.GenerateKeyPair().PublicKeyBase64));
        // The one-argument overload also rejects a key signed with this test's own key pair.
        Assert.Null(LicenseCrypto.Verify(key));
        // Neither a different prefix nor a trailing extra segment is accepted.
        Assert.Null(LicenseCrypto.Verify("zallavan-1." + key[LicenseCrypto.LicensePrefix.Length..], _keys.Public));
        Assert.Null(LicenseCrypto.Verify(key + ".x", _keys.Public));
    }

    [Fact]
    public void An_unreadable_key_file_fails_closed_without_a_trial()
    {
        // A key file with only whitespace counts as present, so evaluation fails as `Invalid`
        // instead of falling back to a trial.
        File.WriteAllText(Path.Combine(_root, "license.key"), "   ");
        var snapshot = Manager().Evaluate();
        Assert.Equal(LicenseState.Invalid, snapshot.State);
        Assert.DoesNotContain(EventIds.TrialStarted, _auditor.Ids);
    }
}
