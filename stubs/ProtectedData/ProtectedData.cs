// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), used by the licence
// store when not building on Windows, where the served package throws PlatformNotSupportedException.
// Data is sealed with AES-GCM under a key bound to this machine (/etc/machine-id), the scope and
// the caller's entropy, so Unprotect fails on tampered data or on another machine.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var output = new byte[NonceBytes + TagBytes + userData.Length];
        var nonce = output.AsSpan(0, NonceBytes);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(KeyFor(optionalEntropy, scope), TagBytes);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceBytes + TagBytes), output.AsSpan(NonceBytes, TagBytes));
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceBytes + TagBytes)
            throw new CryptographicException("The data is not a protected blob.");
        var plain = new byte[encryptedData.Length - NonceBytes - TagBytes];
        using var aes = new AesGcm(KeyFor(optionalEntropy, scope), TagBytes);
        aes.Decrypt(encryptedData.AsSpan(0, NonceBytes), encryptedData.AsSpan(NonceBytes + TagBytes),
            encryptedData.AsSpan(NonceBytes, TagBytes), plain);
        return plain;
    }

    private static byte[] KeyFor(byte[]? entropy, DataProtectionScope scope)
    {
        var machine = IO.File.ReadAllText("/etc/machine-id").Trim();
        var owner = scope == DataProtectionScope.CurrentUser ? Environment.UserName : "";
        var secret = Encoding.UTF8.GetBytes(machine + "\n" + owner);
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, entropy, Encoding.UTF8.GetBytes("ProtectedData/" + scope));
    }
}
