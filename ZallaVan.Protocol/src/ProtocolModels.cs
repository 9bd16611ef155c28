/*
 * Defines the JSON envelope carried in frames: a version, a correlation id, a method name, and
 * either a payload or an error. Create and CreateError stamp the current version and a fresh GUID
 * id. Validate checks a received envelope, and ReadPayload turns the stored JsonElement into a
 * typed object with the shared options.
 */
using System.Text.Json;

namespace ZallaVan.Protocol;

public sealed class ProtocolException(string message) : Exception(message);

[Serializable]
public sealed record ProtocolError(
    string Code,
    string Message,
    bool IsRetryable = false);

[Serializable]
public sealed record ProtocolEnvelope(
    int ProtocolVersion,
    string CorrelationId,
    string Method,
    JsonElement? Payload = null,
    ProtocolError? Error = null)
{
    public const int CurrentVersion = 1;

    /// <summary>
    /// The payload is serialized to a JsonElement here, so later changes to the source object do
    /// not reach the envelope; each call gets a new CorrelationId.
    /// </summary>
    public static ProtocolEnvelope Create(string method, object? payload) => new(
        ProtocolVersion: CurrentVersion,
        CorrelationId: Guid.NewGuid().ToString("D"),
        Method: method,
        Payload: payload is null ? null : JsonSerializer.SerializeToElement(payload, ZallaVanJson.Options));

    public static ProtocolEnvelope CreateError(string method, ProtocolError error) => new(
        ProtocolVersion: CurrentVersion,
        CorrelationId: Guid.NewGuid().ToString("D"),
        Method: method,
        Error: error);

    public void Validate()
    {
        if (ProtocolVersion != CurrentVersion)
        {
            throw new ProtocolException($"Unsupported ProtocolVersion {ProtocolVersion} (expected {CurrentVersion}).");
        }

        if (string.IsNullOrWhiteSpace(CorrelationId))
        {
            throw new ProtocolException("Envelope is missing CorrelationId.");
        }

        if (string.IsNullOrWhiteSpace(Method))
        {
            throw new ProtocolException("Envelope is missing Method.");
        }

        // Having neither is allowed, so an envelope with no payload and no error passes.
        if (Payload is not null && Error is not null)
        {
            throw new ProtocolException("Envelope cannot carry both a Payload and an Error.");
        }
    }

    /// <summary>
    /// Returns default for a missing payload, which is null for reference types and 0 or false for
    /// value types.
    /// </summary>
    public T? ReadPayload<T>()
    {
        if (Payload is null)
        {
            return default;
        }

        return JsonSerializer.Deserialize<T>(Payload.Value, ZallaVanJson.Options);
    }
}
