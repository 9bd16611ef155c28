/*
 * Records for an admin command exchange: a request naming a command and an optional license key, a
 * status reply, and a set-license result. All three are serialized with the shared camel-case,
 * non-indented JSON options.
 */
using System.Text.Json;

namespace ZallaVan.Licensing;

public sealed record AdminStatus(
    string Version,
    string ServerCode,
    string Domain,
    string Host,
    string LicenseState,
    string? Customer,
    string? LicenseId,
    bool IsTrial,
    int MaxSessions,
    int UsedSeats,
    DateTimeOffset? ExpiresUtc,
    int DaysRemaining,
    string? InvalidReason
);

public sealed record AdminSetLicenseResult(bool Ok, string? Error);

public sealed record AdminRequest(string Command, string? LicenseKey);

public static class AdminJson
{
    /// <summary>
    /// Builds a copy of the default options, so setting the naming policy here leaves
    /// JsonSerializerOptions.Default unchanged.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerOptions.Default)
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };
}
