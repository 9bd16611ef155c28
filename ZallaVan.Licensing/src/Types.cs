/*
 * Shared licensing vocabulary: audit severity and the auditor sink that LicenseStore reports
 * through, license and domain-join states, reasons for refusing a join, numeric audit event IDs,
 * and default warn and grace day counts for paid licenses.
 */
namespace ZallaVan.Licensing;

public enum LicenseAuditLevel { Info, Warning, Error }

public interface ILicenseAuditor
{
    void Audited(LicenseAuditLevel level, int eventId, string message);
}

public enum JoinDenialReason
{
    ExpiredOrInvalid = 0,
    LimitReached = 1,
}

public enum LicenseState
{
    TrialActive = 0,
    LicensedActive = 1,
    ExpiringSoon = 2,
    GracePeriod = 3,
    Expired = 4,
    Invalid = 5,
}

public enum DomainJoinStatus
{
    Unknown = 0,
    NotJoined = 1,
    Workgroup = 2,
    DomainJoined = 3,
}

public static class EventIds
{
    public const int LicenseExpiringSoon = 6001;
    public const int LicenseGracePeriod = 6002;
    public const int LicenseExpiredRefusal = 6003;
    public const int SessionLimitReached = 6004;
    public const int LicenseRegistered = 6005;
    public const int ClockAnomaly = 6006;
    public const int TrialStarted = 6007;
    public const int LicenseInvalid = 6008;
}

internal static class PaidDefaults
{
    /// <summary>
    /// Same values as LicensePayload's WarnDays and GraceDays initializers.
    /// </summary>
    public const int WarnDays = 5;
    public const int GraceDays = 3;
}
