/*
 * Immutable license status holding state, holder, seat counts and expiry; trial is off and no
 * invalid reason is set unless given.
 */
namespace ZallaVan.Licensing;

public sealed record LicenseSnapshot(
    LicenseState State,
    string? Customer,
    string? LicenseId,
    string? Domain,
    int MaxSessions,
    int UsedSeats,
    DateTimeOffset? ExpiresUtc,
    int DaysRemaining,
    bool IsTrial = false,
    string? InvalidReason = null
);
