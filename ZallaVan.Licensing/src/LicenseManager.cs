using System;
using System.Collections.Generic;

namespace ZallaVan.Licensing;

/// <summary>
/// Notice payload shown once per day in a client's console while the license is in a warning window.
/// </summary>
public sealed record LicenseNoticeData(
    string State,
    int DaysRemaining,
    DateTimeOffset ExpiresUtc,
    string Message);

/// <summary>No-op sink for processes without a log (tests, tooling).</summary>
public sealed class NullLicenseAuditor : ILicenseAuditor
{
    public static readonly NullLicenseAuditor Instance = new();
    public void Audited(LicenseAuditLevel level, int eventId, string message) { }
}

/// <summary>
/// The server's single licensing authority (authorization only - never co-editing mechanics).
/// Thread-safe: the server calls this from its listener thread and every per-client thread.
///
/// Trust model, stated honestly (best-effort by design):
///   - Signature + DPAPI(LocalMachine) envelope keep honest servers honest.
///   - Clock rollback is handled: persisted high-water "last observed UTC". Date math uses the
///     later of the real clock and the high-water, so expiry is never extended by a rollback;
///     a "rolled back" audit is logged when detected.
///   - Anything beyond this level of cleverness is DRM and out of scope.
///
/// License file wins over registry: if license.key exists but is unreadable or the
/// signature fails, new joins are REFUSED; the server never falls back to trial "for fairness",
/// which would hand an unpaying customer a free period exactly when the license breaks.
/// </summary>
public sealed class LicenseManager
{
    public const int TrialDays = 30;

    /// <summary>Cache TTLs for the evaluated snapshot and the server fingerprint.</summary>
    private static readonly TimeSpan SnapshotTtl = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan FingerprintTtl = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan StampWriteTtl = TimeSpan.FromHours(1);

    /// <summary>Seat limit of the trial; displayed as "Unlimited".</summary>
    public const int TrialMaxSessions = int.MaxValue;

    /// <summary>
    /// int.MaxValue is the trial's seat cap and is shown as "Unlimited"; any other cap is shown as
    /// a number.
    /// </summary>
    public static string MaxSeatsInfo(LicenseSnapshot snapshot) =>
        snapshot.MaxSessions == TrialMaxSessions ? "Unlimited" : snapshot.MaxSessions.ToString();

    private readonly object _gate = new();
    private readonly LicenseStore _store;
    private readonly ILicenseAuditor _auditor;
    private readonly TimeProvider _clock;
    private readonly string? _publicKey;
    private readonly bool _registryStamp;
    /// <summary>
    /// A seat is keyed by room and client together. The same client in two rooms occupies two
    /// seats, and acquiring the same pair twice still counts once.
    /// </summary>
    private readonly HashSet<(string RoomKey, string ClientInstanceId)> _seats = new();
    /// <summary>
    /// Entries are never removed, so the set grows by at most one entry per event id per day.
    /// </summary>
    private readonly HashSet<(int EventId, DateTime UtcDay)> _dailyAudits = new();      // audit event + day

    // Caches (all guarded by _gate).
    private LicenseSnapshot? _cachedSnapshot;
    private DateTimeOffset _snapshotAt;            // real-clock time the snapshot was evaluated
    private DateTime? _lastLicenseWriteTime;       // detects add/remove/replace of license.key
    private ServerIdentity? _cachedFingerprint;
    private DateTimeOffset _fingerprintAt;
    private DateTimeOffset? _lastStampWriteEval;

    /// <param name="publicKey">SPKI public key; null = built-in default.</param>
    /// <param name="registryStamp">Mirror the anti-rollback stamp into the registry.</param>
    public LicenseManager(string rootDir, ILicenseAuditor auditor, TimeProvider? clock = null,
        string? publicKey = null, bool registryStamp = true)
    {
        _store = new LicenseStore(rootDir, registryStamp, auditor);
        _auditor = auditor;
        _clock = clock ?? TimeProvider.System;
        _publicKey = publicKey ?? "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEo2yjMInHCz5dQWX6pCGLP5oAbSZ7KuQl9KVftzos5BfJ5K9v2hguFkTFgChDcdyIHuQry0dHfaD4epQSZxlPwQ==";
        _registryStamp = registryStamp;

        // Startup: fingerprint is captured lazily on first use.
    }

    /// <summary>Base64 staff code for the current server (Add server / clipboard copy).</summary>
    public string BuildServerCode() => LicenseCrypto.ServerCode.Build(Fingerprint());

    /// <summary>Current number of occupied seats.</summary>
    public int UsedSeats { get { lock (_gate) return _seats.Count; } }

    /// <summary>Snapshot with the live seat count. Evaluation itself is TTL-cached (30 s).</summary>
    public LicenseSnapshot Evaluate()
    {
        // The cached snapshot holds a seat count of 0, and the live count is substituted on every
        // call.
        lock (_gate)
            return GetSnapshot() with { UsedSeats = _seats.Count };
    }

    /// <summary>Notice for client console display. Null = nothing to show.</summary>
    public LicenseNoticeData? GetNotice()
    {
        // Only the two warning states produce a notice. DaysRemaining and the date are clamped so
        // a missing expiry or a negative count never reaches the client.
        var snapshot = Evaluate();
        return snapshot.State switch
        {
            LicenseState.ExpiringSoon => new LicenseNoticeData(nameof(LicenseState.ExpiringSoon),
                Math.Max(0, snapshot.DaysRemaining), snapshot.ExpiresUtc ?? DateTimeOffset.MinValue,
                $"Your organization's ZallaVan license expires in {Math.Max(0, snapshot.DaysRemaining)} day(s) " +
                $"{(snapshot.ExpiresUtc ?? DateTimeOffset.MinValue).ToLocalTime():yyyy-MM-dd}. " +
                $"Please notify your IT administrator."),
            LicenseState.GracePeriod => new LicenseNoticeData(nameof(LicenseState.GracePeriod),
                Math.Max(0, snapshot.DaysRemaining), snapshot.ExpiresUtc ?? DateTimeOffset.MinValue,
                $"Your organization's ZallaVan license expired on " +
                $"{(snapshot.ExpiresUtc ?? DateTimeOffset.MinValue).ToLocalTime():yyyy-MM-dd}. " +
                $"Co-editing remains fully active for {Math.Max(0, snapshot.DaysRemaining)} more grace day(s). " +
                $"Please notify your IT administrator."),
            _ => null
        };
    }

    public JoinDenialReason? CheckJoinAllowed(string roomKey, string clientInstanceId)
    {
        var snapshot = Evaluate();
        // Expired and Invalid both refuse new joins. Clients already seated are not affected by
        // this method.
        if (snapshot.State is LicenseState.Invalid or LicenseState.Expired)
        {
            AuditDaily(LicenseAuditLevel.Warning, 6003,
                $"join refused: license {snapshot.State}{(snapshot.InvalidReason is null ? "" : " (" + snapshot.InvalidReason + ")")}");
            return JoinDenialReason.ExpiredOrInvalid;
        }

        // The trial has no seat cap. For paid keys, a client that already holds this exact (room,
        // client) seat is admitted again even at the limit, so reconnects are not refused.
        if (!snapshot.IsTrial && snapshot.UsedSeats >= snapshot.MaxSessions)
        {
            // The snapshot's seat count was taken earlier, so the seat lookup is done under _gate
            // against the live set.
            lock (_gate)
            {
                if (!_seats.Contains((roomKey, clientInstanceId)))
                {
                    AuditDaily(LicenseAuditLevel.Warning, 6004,
                        $"session limit reached: {snapshot.UsedSeats}/{MaxSeatsInfo(snapshot)} seats busy; new join refused");
                    return JoinDenialReason.LimitReached;
                }
            }
        }

        return null;
    }

    internal DateTimeOffset Now() => _clock.GetUtcNow();
    internal ServerIdentity Fingerprint()
    {
        lock (_gate)
        {
            // Re-reading the fingerprint every 30 s lets a domain or machine change take effect
            // without a restart.
            if (_cachedFingerprint is null || Now() - _fingerprintAt > FingerprintTtl)
            {
                _cachedFingerprint = ServerFingerprint.GetCurrent();
                _fingerprintAt = Now();
            }

            return _cachedFingerprint;
        }
    }

    /// <summary>Test hook: force the fingerprint (machine-bound coverage without a real AD domain).</summary>
    public void SetFingerprintForTests(ServerIdentity identity)
    {
        lock (_gate)
        {
            _cachedFingerprint = identity;
            // MaxValue makes Now() - _fingerprintAt negative, so the forced identity is never
            // refreshed by the TTL.
            _fingerprintAt = DateTimeOffset.MaxValue;
        }
    }

    internal LicenseSnapshot InvalidSnapshot(string reason) => new(
        LicenseState.Invalid, string.Empty, string.Empty, string.Empty, 0, 0, null, 0, false, reason);

    public string MaxSeatsText() => MaxSeatsInfo(Evaluate());

    internal void AuditDaily(LicenseAuditLevel level, int eventId, string message)
    {
        lock (_gate)
        {
            var key = (eventId, _clock.GetUtcNow().UtcDateTime.Date);
            // Each event id is logged at most once per UTC day, whatever the message text is. The
            // auditor is called outside the lock so a slow sink cannot block licensing.
            if (!_dailyAudits.Add(key)) return;
        }

        _auditor.Audited(level, eventId, message);
    }

    // ----------------------- snapshot evaluation (cached) -----------------------

    internal LicenseSnapshot GetSnapshot()
    {
        var realNow = Now();
        var fileTime = _store.GetLicenseKeyWriteTimeUtc();
        // The cache is reused only while license.key keeps the same write time and the snapshot is
        // at most 30 s old. Adding, removing or replacing the file forces a fresh evaluation on
        // the next call. Callers are expected to hold _gate, as Evaluate does.
        if (_cachedSnapshot is not null && fileTime == _lastLicenseWriteTime
            && realNow - _snapshotAt <= SnapshotTtl)
        {
            return _cachedSnapshot;
        }

        _lastLicenseWriteTime = fileTime;
        _snapshotAt = realNow;
        var snapshot = EvaluateCore(realNow);
        _cachedSnapshot = snapshot;
        return snapshot;
    }

    internal LicenseSnapshot EvaluateCore(DateTimeOffset realNow)
    {
        var (status, key, error) = _store.TryLoadLicenseKey();
        switch (status)
        {
            case LicenseStore.LicenseKeyReadStatus.Unreadable:
                // Distinct from trial-eligible: a broken license.key never gets a free trial.
                AuditDaily(LicenseAuditLevel.Error, 6008,
                    "license.key could not be read (" + error + ") - failing closed without falling back to trial");
                return InvalidSnapshot("license.key unreadable: " + error);

            // The default status value is the no-key case and leads to the trial. Every other
            // status except Unreadable is treated as a loaded key, so key is used with the
            // null-forgiving operator.
            case default(LicenseStore.LicenseKeyReadStatus):
                return EvaluateTrial(realNow);

            default:
                return EvaluatePaid(realNow, key!);
        }
    }

    private LicenseSnapshot EvaluateTrial(DateTimeOffset realNow)
    {
        var trial = _store.LoadTrial();
        if (trial is null)
        {
            var explicitNow = _store.GetTrialStamp();
            if (explicitNow is { } regNow)
            {
                // Migrate a trial start that survived only in the registry stamp.
                trial = new TrialRecord(regNow, regNow + TimeSpan.FromDays(TrialDays), regNow);
                _store.SaveTrial(trial);
            }
            else
            {
                // Instant-availability auto-start.
                var start = realNow;
                // The trial starts on first evaluation with no key and no stored trial. Saving it
                // means this branch and its audit normally run only once.
                trial = new TrialRecord(start, start + TimeSpan.FromDays(TrialDays), start);
                _store.SaveTrial(trial);
                // The start time is mirrored to the stamp so it can be recovered later if the
                // trial record is lost.
                _store.SetTrialStamp(start);
                _auditor.Audited(LicenseAuditLevel.Info, 6007,
                    "auto " + TrialDays + "-day unrestricted trial started; no paid key installed");
            }
        }

        var effective = ClampHighestSeen(realNow, trial.HighestSeenUtc,
            () =>
            {
                // Only the high-water is advanced. The start and expiry of the trial stay fixed.
                var updated = trial with { HighestSeenUtc = realNow };
                return _store.SaveTrial(updated);
            });

        var expires = trial.TrialExpiresUtc;
        // The trial always gets a fixed 3-day grace and a 5-day warning window. Paid keys can
        // override both.
        var graceEnd = expires + TimeSpan.FromDays(3);
        // The result is floored to whole days. If expiry is 5.9 days away, daysLeft is 5 and the
        // state is ExpiringSoon. Once past expiry the value goes negative, which is why the
        // snapshot clamps it to 0.
        var daysLeft = (int)Math.Floor((expires - effective).TotalDays);
        var graceDaysLeft = (int)Math.Floor((graceEnd - effective).TotalDays);

        LicenseState state;
        // The checks must run from latest to earliest. Checking daysLeft first would report
        // ExpiringSoon for dates already in grace or expired, because daysLeft is negative there.
        if (effective >= graceEnd) state = LicenseState.Expired;
        else if (effective > expires) state = LicenseState.GracePeriod;
        else if (daysLeft <= 5) state = LicenseState.ExpiringSoon;
        else state = LicenseState.TrialActive;

        AuditDailyForState(state, state == LicenseState.GracePeriod ? graceDaysLeft : daysLeft, expires);

        return new LicenseSnapshot(
            state, "30-Day Free Trial", "TRIAL", string.Empty,
            TrialMaxSessions, 0, expires,
            Math.Max(0, state == LicenseState.GracePeriod ? graceDaysLeft : daysLeft),
            IsTrial: true);
    }

    private LicenseSnapshot EvaluatePaid(DateTimeOffset realNow, string key)
    {
        var payload = LicenseCrypto.Verify(key, _publicKey);
        if (payload is null)
        {
            AuditDaily(LicenseAuditLevel.Error, 6008,
                "license.key exists but the signature is invalid or the key is malformed - new joins refused");
            return InvalidSnapshot("signature invalid or key malformed");
        }

        var fingerprint = Fingerprint();
        // The domain and the machine hash are both compared case-insensitively. An empty Domain
        // means the server is not domain-joined.
        if (!string.Equals(payload.Domain, fingerprint.Domain, StringComparison.OrdinalIgnoreCase))
        {
            var reason = fingerprint.Domain.Length == 0
                ? $"licensed to AD domain '{payload.Domain}', but this server is not domain-joined"
                : $"licensed to AD domain '{payload.Domain}', but this server reports '{fingerprint.Domain}'";
            AuditDaily(LicenseAuditLevel.Error, 6008, "license invalid: " + reason);
            return InvalidSnapshot(reason);
        }

        if (!string.Equals(payload.MachineHash, fingerprint.MachineHash, StringComparison.OrdinalIgnoreCase))
        {
            AuditDaily(LicenseAuditLevel.Error, 6008,
                "license invalid: licensed to a different server (machine hash mismatch)");
            return InvalidSnapshot("licensed to a different server (machine hash mismatch)");
        }

        // A key may be up to 24 hours ahead of this server's clock, which tolerates clock skew and
        // time zones. Anything further ahead is refused.
        if (realNow < payload.IssuedUtc - TimeSpan.FromHours(24))
        {
            AuditDaily(LicenseAuditLevel.Error, 6008,
                $"license invalid: key issued in the future ({payload.IssuedUtc:O})");
            return InvalidSnapshot("key issued in the future");
        }

        // With no persisted high-water, the key's issue time serves as the floor. Until a write
        // happens, the effective clock is then never earlier than IssuedUtc.
        var effective = ClampHighestSeen(realNow, _store.LoadHighestSeen() ?? payload.IssuedUtc,
            () => _store.SaveHighestSeen(realNow));

        // A negative value in the payload means "not set" and selects the default, 5 warning days
        // or 3 grace days. Zero is honoured and disables the window.
        var warnDays = payload.WarnDays >= 0 ? payload.WarnDays : 5;
        var graceDays = payload.GraceDays >= 0 ? payload.GraceDays : 3;

        var expires = payload.ExpiresUtc;
        var graceEnd = expires + TimeSpan.FromDays(graceDays);
        var daysLeft = (int)Math.Floor((expires - effective).TotalDays);

        LicenseState state;
        if (effective >= graceEnd) state = LicenseState.Expired;
        else if (effective > expires) state = LicenseState.GracePeriod;
        else if (daysLeft <= warnDays) state = LicenseState.ExpiringSoon;
        else state = LicenseState.LicensedActive;

        var graceDaysLeft = (int)Math.Floor((graceEnd - effective).TotalDays);
        AuditDailyForState(state, state == LicenseState.GracePeriod ? graceDaysLeft : daysLeft, expires);

        return new LicenseSnapshot(
            state, payload.Customer, payload.LicenseId, payload.Domain,
            payload.MaxSessions, 0, expires,
            Math.Max(0, state == LicenseState.GracePeriod ? graceDaysLeft : daysLeft));
    }

    /// <summary>
    /// Effective "now" for all date math: the later of the real clock and the persisted high-water.
    /// A higher real clock is written back through writePath, at most once per hour.
    /// </summary>
    private DateTimeOffset ClampHighestSeen(DateTimeOffset realNow, DateTimeOffset highestSeen,
        Func<bool> writePath)
    {
        // The effective clock never goes backwards. With a high-water of day 20 and the real clock
        // rolled back to day 12, date math still runs at day 20.
        var effective = realNow > highestSeen ? realNow : highestSeen;
        if (realNow > highestSeen)
        {
            // Writes are throttled to once per hour of real time. The throttle time is recorded
            // only if the write reports success, so a failed write is retried on the next
            // evaluation.
            if (_lastStampWriteEval is null || realNow - _lastStampWriteEval.Value > StampWriteTtl)
            {
                if (writePath()) _lastStampWriteEval = realNow;
            }
        }

        // Flag a clock rollback of more than a day for the audit; the effective clock stays clamped.
        if (highestSeen - realNow > TimeSpan.FromDays(1))
        {
            AuditDaily(LicenseAuditLevel.Warning, 6006,
                $"system clock appears rolled back (below last observed {highestSeen:O}); using last observed time for validation");
        }

        return effective;
    }

    private void AuditDailyForState(LicenseState state, int daysLeft, DateTimeOffset expiresUtc)
    {
        switch (state)
        {
            case LicenseState.ExpiringSoon:
                AuditDaily(LicenseAuditLevel.Warning, 6001,
                    $"license expires in {daysLeft} day(s) ({expiresUtc.ToLocalTime():yyyy-MM-dd}) - client notices shown daily");
                break;
            case LicenseState.GracePeriod:
                AuditDaily(LicenseAuditLevel.Warning, 6002,
                    $"license PAST EXPIRY ({expiresUtc.ToLocalTime():yyyy-MM-dd}), fully active for {daysLeft} more grace day(s) - client notices shown daily");
                break;
            case LicenseState.Expired:
                AuditDaily(LicenseAuditLevel.Warning, 6003,
                    "license expired (past grace) - new joins refused; register a paid key via --set-license or the Server Admin app");
                break;
        }
    }

    // ----------------------- seats -----------------------

    /// <summary>Occupy a seat for a client in a room.</summary>
    public void AcquireSeat(string roomKey, string clientInstanceId)
    {
        lock (_gate)
            _seats.Add((roomKey, clientInstanceId));
    }

    public void ReleaseSeat(string roomKey, string clientInstanceId)
    {
        lock (_gate)
            _seats.Remove((roomKey, clientInstanceId));
    }

    // ----------------------- registration -----------------------

    /// <summary>
    /// Validate a pasted key (signature, AD domain, machine hash, issue date) and persist it to
    /// license.key, then DELETE the trial record (register-wins semantics).
    /// Throws InvalidLicenseException on any validation failure.
    /// </summary>
    public void SetLicenseKey(string key)
    {
        // These checks repeat those in EvaluatePaid so a key that would evaluate as Invalid is
        // rejected before anything is persisted.
        var payload = LicenseCrypto.Verify(key, _publicKey)
            ?? throw new InvalidLicenseException("signature invalid or malformed key");

        // Paid keys must bind an AD domain.
        if (string.IsNullOrWhiteSpace(payload.Domain))
            throw new InvalidLicenseException("licensed AD domain is empty (keys must be domain-bound)");

        var fingerprint = Fingerprint();
        if (!string.Equals(payload.Domain, fingerprint.Domain, StringComparison.OrdinalIgnoreCase))
            throw new InvalidLicenseException("licensed to AD domain '" + payload.Domain + "', but this server reports " +
                (fingerprint.Domain.Length == 0 ? "no domain (workgroup server)" : "'" + fingerprint.Domain + "'"));

        if (!string.Equals(payload.MachineHash, fingerprint.MachineHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidLicenseException("licensed to a different server (machine hash mismatch) - "
                + "paste the Server Code from THIS server at purchase");

        var realNow = Now();
        if (realNow < payload.IssuedUtc - TimeSpan.FromHours(24))
            throw new InvalidLicenseException($"key was issued in the future (issued {payload.IssuedUtc:O})");

        // The key is saved before the trial is deleted, so a failure in between never leaves the
        // server with neither. The high-water is reset to now for the new key.
        _store.SaveLicenseKey(key);
        _store.DeleteTrial();
        _store.SaveHighestSeen(realNow);

        lock (_gate)
        {
            // Clearing the cache makes the next Evaluate re-read the new key even if the file's
            // write time looks unchanged.
            _cachedSnapshot = null;
        }

        _auditor.Audited(LicenseAuditLevel.Info, 6005,
            $"license registered: {payload.LicenseId} customer='{payload.Customer}' domain='{payload.Domain}' " +
            $"sessions={payload.MaxSessions} expires={payload.ExpiresUtc:O}");
    }
}
