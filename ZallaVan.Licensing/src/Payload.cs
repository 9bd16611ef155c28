/*
 * Defines the JSON shape of a license payload and of a stored trial record. Payload JSON uses
 * camelCase names and compact output. Properties absent from the input keep their initializer
 * defaults, such as twelve sessions, five warn days and three grace days.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZallaVan.Licensing;

public sealed record LicensePayload
{
    public int V { get; init; } = CurrentVersion;
    public string LicenseId { get; init; } = string.Empty;
    public string Customer { get; init; } = string.Empty;
    public string Domain { get; init; } = string.Empty;
    public string MachineHash { get; init; } = string.Empty;
    public int MaxSessions { get; init; } = 12;
    public DateTimeOffset IssuedUtc { get; init; }
    public DateTimeOffset ExpiresUtc { get; init; }
    public int WarnDays { get; init; } = 5;
    public int GraceDays { get; init; } = 3;

    public const int CurrentVersion = 1;

    public static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.General)
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    /// <summary>
    /// Returns null for a JSON null literal; malformed text throws JsonException from the
    /// serializer rather than yielding null.
    /// </summary>
    internal static LicensePayload? TryParse(string payloadJson)
        => JsonSerializer.Deserialize<LicensePayload>(payloadJson, Json);

    internal string ToPayloadJson() => JsonSerializer.Serialize(this, Json);
}

public sealed record TrialRecord(DateTimeOffset TrialStartedUtc,
    DateTimeOffset TrialExpiresUtc,
    DateTimeOffset HighestSeenUtc);
