using System.Runtime.InteropServices;
using ZallaVan.Protocol;

namespace ZallaVan.Service;

/// <summary>Share-level enforcement helpers: activation checks, enabled-path containment, share
/// caching and local-path lookups, and resolution of client paths under a share root.</summary>
public static class ShareEnforcement
{
    /// <summary>Decide whether an activation request passes share enforcement, mapping each
    /// refusal to its <see cref="ActivationRefusal"/> code.</summary>
    public static ActivationRefusal Check(
        string shareName,
        string relativePath,
        string canonicalLocalPath,
        IReadOnlyList<string> enabledPaths,
        bool requireCachingModeNone)
    {
        // Only .xlsx targets are admitted; the suffix test ignores case, so "Book.XLSX" passes as
        // well as "book.xlsx".
        if (!canonicalLocalPath.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            return ActivationRefusal.NotXlsx;
        }

        // The checks run in a fixed order and the first failure decides the code, so a non-xlsx
        // file outside every enabled path reports NotXlsx.
        if (!IsPathUnderAnyEnabled(canonicalLocalPath, enabledPaths))
        {
            return ActivationRefusal.NotEnabled;
        }

        // The share-info query only runs when caching mode none is required, so no NetApi call is
        // made otherwise.
        if (requireCachingModeNone && IsCachingEnabled(shareName))
        {
            return ActivationRefusal.ShareCachingEnabled;
        }

        return ActivationRefusal.None;
    }

    /// <summary>
    /// Containment is a case-insensitive prefix test on backslash-normalized paths. The trailing
    /// separator keeps "D:\\Data" from matching "D:\\Database\\a.xlsx".
    /// </summary>
    public static bool IsPathUnderAnyEnabled(string canonicalLocalPath, IReadOnlyList<string> enabledPaths)
    {
        var full = canonicalLocalPath.Replace('/', '\\');
        return enabledPaths.Any(p =>
        {
            var dir = p.Replace('/', '\\').TrimEnd('\\');
            // An entry that is empty or made only of slashes would turn into the bare prefix "\\"
            // and match every UNC path, so it is skipped.
            if (string.IsNullOrEmpty(dir))
            {
                return false;
            }

            return full.StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>
    /// Any NetShareGetInfo failure counts as caching enabled, so a share that cannot be queried is
    /// refused rather than admitted.
    /// </summary>
    public static bool IsCachingEnabled(string shareName)
    {
        var rc = Win32.NetShareGetInfo(null, shareName, Win32.ShareInfo1005, out var buf);
        if (rc != 0)
        {
            return true; // fail closed
        }

        try
        {
            var info = Marshal.PtrToStructure<Win32.SHARE_INFO_1005>(buf);
            // The cache mode is a two-bit field. Only the value where both bits are set means no
            // caching, so for example 0x00 (manual) and 0x10 (auto) both count as caching.
            return (info.shi1005_flags & Win32.CscMask) != Win32.CscCacheNone;
        }
        finally
        {
            // The buffer is allocated by NetApi and has to be released with NetApiBufferFree, even
            // if marshalling throws.
            Win32.NetApiBufferFree(buf);
        }
    }

    public static string? LocalPathOfShare(string shareName)
    {
        var rc = Win32.NetShareGetInfo(null, shareName, Win32.ShareInfoLevel2, out var buf);
        if (rc != 0)
        {
            return null;
        }

        try
        {
            var info = Marshal.PtrToStructure<Win32.SHARE_INFO_2>(buf);
            // The string is copied out before the finally frees the native buffer it points into.
            return info.shi2_path;
        }
        finally
        {
            Win32.NetApiBufferFree(buf);
        }
    }

    /// <summary>Combine a share's local path with a client-supplied relative path, rejecting
    /// anything that escapes the share root (traversal, absolute path injection).</summary>
    public static string ResolveUnderShareRoot(string shareRoot, string relativePath)
    {
        // A colon would let a drive letter or an alternate data stream name into the path, and a
        // NUL would cut it short in native calls, so both are rejected.
        if (string.IsNullOrWhiteSpace(relativePath) ||
            relativePath.Contains(':') || relativePath.Contains('\0'))
        {
            throw new ProtocolException("invalid relative path");
        }

        // Trailing separators are trimmed so the containment check below can add exactly one. For
        // example "D:\\Share\\" becomes the prefix "D:\\Share\\".
        var trimmedRoot = Path.GetFullPath(shareRoot).TrimEnd('\\', '/');
        // Leading separators are stripped so Path.Combine cannot treat the client path as rooted
        // and drop the share root.
        var cleanedRelative = relativePath.Replace('/', '\\').TrimStart('\\');
        if (string.IsNullOrWhiteSpace(cleanedRelative))
        {
            throw new ProtocolException("empty relative path");
        }

        // GetFullPath collapses ".." segments before the prefix check, so "a\\..\\..\\x" is caught
        // here. A path equal to the root itself also fails, because of the required separator.
        var combined = Path.GetFullPath(Path.Combine(trimmedRoot, cleanedRelative));
        if (!combined.StartsWith(trimmedRoot + "\\", StringComparison.OrdinalIgnoreCase))
        {
            throw new ProtocolException("relative path escapes share root");
        }

        return combined;
    }

    /// <summary>Canonical local path of a target under a share, for room keying and enforcement.
    /// The share root resolves via its final path, falling back to its full path. An existing
    /// target must not be a reparse point and, when its final path resolves, must stay under the
    /// resolved root.</summary>
    public static string CanonicalLocalPath(string shareName, string relativePath)
    {
        var shareRoot = LocalPathOfShare(shareName)
            ?? throw new ProtocolException($"share {shareName} not found");

        // The root is resolved the same way as the target below. Otherwise a share whose path runs
        // through a link would never prefix-match the target's final path.
        var resolvedRoot = Win32.TryGetFinalPath(shareRoot) ?? Path.GetFullPath(shareRoot);

        var combined = ResolveUnderShareRoot(resolvedRoot, relativePath);
        // A target that does not exist yet skips the link checks and keys on its lexical path.
        if (File.Exists(combined))
        {
            // A reparse point on the target itself is refused outright, before final-path
            // resolution could follow it.
            if (Win32.IsReparsePoint(combined))
            {
                throw new ProtocolException("reparse points are not allowed");
            }

            // A parent-directory link can still move the real file outside the root. Checking the
            // final path catches that, and returning it gives every alias the same room key.
            var resolved = Win32.TryGetFinalPath(combined);
            if (resolved is not null)
            {
                var rootPrefix = resolvedRoot.TrimEnd('\\') + "\\";
                if (!resolved.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ProtocolException("resolved target escapes share root");
                }

                return resolved;
            }
        }

        return combined;
    }
}
