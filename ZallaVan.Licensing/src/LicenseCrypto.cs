/*
 * Creates and checks signed license keys and encodes server identity codes. A key is the license
 * prefix, then base64url payload JSON, a dot, and a base64url ECDSA/SHA-256 signature over those
 * exact JSON bytes. Verify splits the key and checks the signature against the given or
 * compiled-in public key. It then requires a numeric v of 1 before deserializing. Decode,
 * signature and JSON failures come back as null rather than exceptions. Server codes are the
 * server prefix plus base64url identity JSON, with no signature.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZallaVan.Licensing;

public static class LicenseCrypto
{
    public const string LicensePrefix = "ZALLAVAN-1.";
    public const string ServerCodePrefix = "ZALLAVAN-SRV-1.";

    // Compiled-in public key used when no other key is given.
    public const string ProductionPublicKeyBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEo2yjMInHCz5dQWX6pCGLP5oAbSZ7KuQl9KVftzos5BfJ5K9v2hguFkTFgChDcdyIHuQry0dHfaD4epQSZxlPwQ==";

    /// <summary>
    /// Each call makes a fresh P-256 pair, exported as SubjectPublicKeyInfo and PKCS#8 in standard
    /// base64, the forms Verify and Sign import.
    /// </summary>
    public static (string PublicKeyBase64, string PrivateKeyPkcs8Base64) GenerateKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (
            Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()),
            Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey())
        );
    }

    public static string Sign(LicensePayload payload, string privateKeyPkcs8Base64)
    {
        // No curve is passed because the imported PKCS#8 key carries its own.
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyPkcs8Base64), out _);

        // These bytes are both signed and embedded in the key, so Verify checks exactly what was
        // encoded without re-serializing.
        var payloadJsonBytes = Encoding.UTF8.GetBytes(payload.ToPayloadJson());
        var signature = ecdsa.SignData(payloadJsonBytes, HashAlgorithmName.SHA256);

        // Base64url output never contains '.', so Verify's split yields exactly two parts for a
        // well-formed key.
        return LicensePrefix + ToBase64Url(payloadJsonBytes) + "." + ToBase64Url(signature);
    }

    /// <summary>
    /// Verify a license key. Returns the parsed payload if signature is valid AND v==1, else null.
    /// On decode/verify/parse failure returns null.
    /// </summary>
    public static LicensePayload? Verify(string key, string? publicKeyBase64 = null)
    {
        // A null argument falls back to the compiled-in key; an explicit key replaces it entirely.
        publicKeyBase64 ??= ProductionPublicKeyBase64;

        if (string.IsNullOrWhiteSpace(key) || !key.StartsWith(LicensePrefix, StringComparison.Ordinal))
        {
            return null;
        }

        var body = key[LicensePrefix.Length..];
        var parts = body.Split('.');
        // An extra dot, such as 'A.B.C' after the prefix, gives three parts and is rejected; a
        // missing dot gives one part and is rejected too.
        if (parts.Length != 2)
        {
            return null;
        }

        byte[] payloadJsonBytes;
        byte[] signature;
        try
        {
            payloadJsonBytes = FromBase64Url(parts[0]);
            signature = FromBase64Url(parts[1]);
        }
        catch (FormatException)
        {
            return null;
        }

        try
        {
            using var ecdsa = ECDsa.Create();
            // Malformed base64 or a key that is not SubjectPublicKeyInfo throws here and is mapped
            // to null by the catch below.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            if (!ecdsa.VerifyData(payloadJsonBytes, signature, HashAlgorithmName.SHA256))
            {
                return null;
            }
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return null;
        }

        try
        {
            var json = Encoding.UTF8.GetString(payloadJsonBytes);
            using var doc = JsonDocument.Parse(json);
            // The version is read from the raw JSON before typed deserialization, so a missing v,
            // a string "1", or 2 is rejected.
            if (!doc.RootElement.TryGetProperty("v", out var vEl)
                || vEl.ValueKind != JsonValueKind.Number
                || !vEl.TryGetInt32(out var v)
                || v != 1)
            {
                return null;
            }

            var payload = JsonSerializer.Deserialize<LicensePayload>(json, LicensePayload.Json);
            // V is checked again on the typed result, and a literal JSON null document yields
            // null.
            return payload is not null && payload.V == 1 ? payload : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal static string ToBase64Url(byte[] data)
    {
        // Gives unpadded base64url; for example, bytes FB FF encode as '+/8=' and become '-_8'.
        return Convert.ToBase64String(data)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    internal static byte[] FromBase64Url(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of four: a length of 3 gets one '=', 2 gets two, and 0
        // gets none. A length of 1 mod 4 gets three, which Convert rejects with FormatException.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }

    /// <summary>
    /// These codes are only encoded identity JSON, so anyone can decode them, and nothing here
    /// signs or checks them.
    /// </summary>
    public static class ServerCode
    {
        public static string Build(ServerIdentity identity)
        {
            var json = JsonSerializer.Serialize(identity, ServerIdentityJson.Options);
            var bytes = Encoding.UTF8.GetBytes(json);
            return ServerCodePrefix + ToBase64Url(bytes);
        }

        public static ServerIdentity? Parse(string code)
        {
            if (string.IsNullOrWhiteSpace(code) || !code.StartsWith(ServerCodePrefix, StringComparison.Ordinal))
            {
                return null;
            }

            try
            {
                var body = code[ServerCodePrefix.Length..];
                var bytes = FromBase64Url(body);
                var json = Encoding.UTF8.GetString(bytes);
                // A literal JSON null body also returns null.
                return JsonSerializer.Deserialize<ServerIdentity>(json, ServerIdentityJson.Options);
            }
            catch (Exception ex) when (ex is FormatException or JsonException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Build and Parse share these options so property names match when an identity is
    /// round-tripped.
    /// </summary>
    internal static class ServerIdentityJson
    {
        public static readonly JsonSerializerOptions Options = new(JsonSerializerOptions.Default)
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false,
        };
    }
}
