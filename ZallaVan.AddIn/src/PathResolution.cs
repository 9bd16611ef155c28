using System.Net;

namespace ZallaVan.AddIn;

/// <summary>
/// Splits a UNC path <c>\\host\share\dir\file.xlsx</c> into the server the add-in connects to,
/// the share the service resolves and the file's path inside that share.
/// </summary>
public static class PathResolution
{
    /// <summary><c>\\host\share\dir\file.xlsx</c> gives <c>host</c>.</summary>
    public static string UncHostOf(string uncPath) => Part(uncPath, 0);

    /// <summary><c>\\host\share\dir\file.xlsx</c> gives <c>share</c>.</summary>
    public static string UncShareOf(string uncPath) => Part(uncPath, 1);

    /// <summary><c>\\host\share\dir\file.xlsx</c> gives <c>dir\file.xlsx</c>.</summary>
    public static string UncRelativeOf(string uncPath) => Part(uncPath, 2);

    /// <summary>
    /// True when the host is an address rather than a name: IPv4 or IPv6 text, or Windows' UNC
    /// spelling of an IPv6 address (<c>fe80--1.ipv6-literal.net</c>).
    /// </summary>
    public static bool IsIpLiteralHost(string host)
    {
        if (host.EndsWith(".ipv6-literal.net", StringComparison.OrdinalIgnoreCase)) return true;
        return IPAddress.TryParse(host.Trim('[', ']'), out _);
    }

    /// <summary>Host (0), share (1) or the rest (2), which must all be present.</summary>
    private static string Part(string uncPath, int index)
    {
        if (!uncPath.StartsWith(@"\\", StringComparison.Ordinal))
            throw new ArgumentException("not a UNC path: " + uncPath, nameof(uncPath));

        var parts = uncPath.Substring(2).Split(new[] { '\\' }, 3);
        if (parts.Length < 3 || parts.Any(p => p.Length == 0))
            throw new ArgumentException("not a UNC path to a file on a share: " + uncPath, nameof(uncPath));
        return parts[index];
    }
}
