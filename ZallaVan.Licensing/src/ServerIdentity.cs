using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ZallaVan.Licensing;

/// <summary>The host identity a machine-locked license is minted against.</summary>
public sealed record ServerIdentity
{
    /// <summary>
    /// Empty when the host is not a domain member or the query fails.
    /// </summary>
    public string Domain { get; init; } = string.Empty;

    /// <summary>First 32 hex chars of SHA-256(MachineGuid | normalized Domain).</summary>
    public string MachineHash { get; init; } = string.Empty;

    public string Host { get; init; } = string.Empty;
}

public static class ServerFingerprint
{
    /// <summary>
    /// First 32 hex chars of SHA-256(<paramref name="machineGuid"/> + "|"
    /// + <paramref name="domain"/>), lower-case. Both inputs are trimmed and
    /// the domain is lower-cased.
    /// </summary>
    public static string ComputeMachineHash(string machineGuid, string domain)
    {
        // Trimming and lower-casing make "Corp.Example " and "corp.example" hash the same; the
        // machine guid keeps its case.
        var input = $"{machineGuid.Trim()}|{domain.Trim().ToLowerInvariant()}";
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        // 16 digest bytes give 32 hex characters. ToHexString yields upper case, so the result is
        // lower-cased.
        return Convert.ToHexString(digest[..16]).ToLowerInvariant();
    }

    public static ServerIdentity GetCurrent()
    {
        var domain = QueryJoinedDomain();
        // An unreadable guid becomes "", so the hash then depends on the domain alone.
        var guid = QueryMachineGuid();
        return new ServerIdentity
        {
            Domain = domain,
            MachineHash = ComputeMachineHash(guid, domain),
            Host = Environment.MachineName,
        };
    }

    /// <summary>
    /// HKLM\SOFTWARE\Microsoft\Cryptography MachineGuid from the 64-bit
    /// registry view; empty when it cannot be read.
    /// </summary>
    internal static string QueryMachineGuid()
    {
        try
        {
            // The 64-bit view makes a 32-bit process read the same value instead of a redirected
            // key.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return (key?.GetValue("MachineGuid") as string)?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetGetJoinInformation(string? server, out nint buffer, out int type);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(nint buffer);

    // NETSETUP_JOIN_STATUS.NetSetupDomainName: the machine is a domain member;
    // any other status yields an empty domain.
    private const int NetSetupDomainName = 3;

    private static string QueryJoinedDomain()
    {
        try
        {
            var ret = NetGetJoinInformation(null, out var buffer, out var type);
            // A non-zero return is an error code, and nothing is freed on that path.
            if (ret != 0 || buffer == nint.Zero) return string.Empty;
            try
            {
                // A workgroup name also comes back in the buffer; only a domain membership is
                // returned.
                return type == NetSetupDomainName
                    ? Marshal.PtrToStringUni(buffer) ?? string.Empty
                    : string.Empty;
            }
            finally { NetApiBufferFree(buffer); }
        }
        catch
        {
            return string.Empty;
        }
    }
}
