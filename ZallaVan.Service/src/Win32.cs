/*
 * Declares the Windows API entry points, constants and structures that the share checks and swap
 * code call, plus a few managed helpers over them. TryGetFinalPath opens a handle with no data
 * access to ask the system for the resolved path and strips the long-path prefixes.
 * TryGetSecurityDescriptor and CheckAccessForCurrentImpersonatedThread together read a file's
 * owner, group and DACL and test it against the impersonated thread's token. The handles and
 * tokens these helpers open are closed in finally blocks. RoomKeyFor hashes the uppercased path
 * into a fixed-length lowercase hex key.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ZallaVan.Service;

/// <summary>Hand-declared Win32 P/Invoke surface for the final-swap executor and share
/// enforcement. The whole file is Windows-only; callers guard with
/// OperatingSystem.IsWindows().</summary>
internal static class Win32
{
    public const uint ReplacefileIgnoreAcls = 0x00000004;
    public const uint ReplacefileIgnoreMergeErrors = 0x00000002;
    public const uint ReplacefileIgnoreUnavailable = 0x00000004;

    /// <summary>
    /// GetFileAttributesW returns this all-ones value when attributes can't be read, which
    /// IsReparsePoint treats as not a reparse point.
    /// </summary>
    public const uint InvalidFileAttributes = uint.MaxValue;
    public const uint FileAttributeReadonly = 0x00000001;
    public const uint FileAttributeReparsePoint = 0x00000400;

    public const uint FileShareRead = 0x00000001;
    public const uint FileShareWrite = 0x00000002;
    public const uint FileShareDelete = 0x00000004;
    public const uint OpenExisting = 3;
    /// <summary>
    /// Passed to CreateFileW so TryGetFinalPath can open directories as well as files.
    /// </summary>
    public const uint FileFlagBackupSemantics = 0x02000000;

    /// <summary>
    /// Flag values for GetFinalPathNameByHandleW; TryGetFinalPath passes a literal 0, which is
    /// their combination.
    /// </summary>
    public const uint VolumeNameDos = 0x0;
    public const uint FileNameNormalized = 0x0;

    /// <summary>Security-descriptor owner/group/DACL request bits (read-only — no SACL/audit
    /// privilege needed, so works as a normal user).</summary>
    public const uint OwnerSecurityInformation = 0x1;
    public const uint GroupSecurityInformation = 0x2;
    public const uint DaclSecurityInformation = 0x4;
    /// <summary>
    /// Query access on the thread token is what AccessCheck needs from it.
    /// </summary>
    public const uint TokenQuery = 0x8;
    /// <summary>
    /// FileReadData and FileWriteData are the access bits HasAccess asks AccessCheck to grant.
    /// </summary>
    public const uint FileReadData = 0x1;
    public const uint FileWriteData = 0x2;

    /// <summary>CSC cache-mode mask/none for SHARE_INFO_1005.shi1005_flags.</summary>
    public const uint CscMask = 0x30;
    /// <summary>
    /// IsCachingEnabled treats a share as caching when its masked flags differ from this value, and
    /// also when the share lookup fails.
    /// </summary>
    public const uint CscCacheNone = 0x30;

    /// <summary>
    /// Information levels for NetShareGetInfo: 1005 yields the share flags, level 2 the share's
    /// local path.
    /// </summary>
    public const uint ShareInfo1005 = 1005;
    public const uint ShareInfoLevel2 = 2;

    public const uint FileInfoLevel3 = 3;

    /// <summary>Write-permission bit of FILE_INFO_3.fi3_permissions.</summary>
    public const uint FilePermissionWrite = 0x2;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool ReplaceFileW(
        string lpReplacedFileName,
        string lpReplacementFileName,
        string? lpBackupFileName,
        uint dwReplaceFlags,
        nint lpExclude,
        nint lpReserved);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool SetFileAttributesW(string lpFileName, uint dwFileAttributes);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint GetFileAttributesW(string lpFileName);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern nint CreateFileW(
        string lpFileName, uint dwDesiredAccess, uint dwShareMode,
        nint lpSecurityAttributes, uint dwCreationDisposition,
        uint dwFlagsAndAttributes, nint hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(nint hObject);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool FlushFileBuffers(nint hFile);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandleW(
        nint hFile, System.Text.StringBuilder lpszFilePath, uint cchFilePath, uint dwFlags);

    /// <summary>True when the path exists and carries the reparse-point attribute.</summary>
    public static bool IsReparsePoint(string path)
    {
        var attributes = GetFileAttributesW(path);
        return attributes != InvalidFileAttributes && (attributes & FileAttributeReparsePoint) != 0;
    }

    /// <summary>Resolve a path to its on-volume final path (SMB/share paths become UNC-canonical).
    /// Returns null when the path can't be opened (does not exist yet, permissions, or a
    /// device/offline-files path that refuses a normal handle).</summary>
    public static string? TryGetFinalPath(string path)
    {
        // Desired access 0 opens the object for metadata only, and the full share mode keeps the
        // open from conflicting with handles others hold.
        var handle = CreateFileW(path, dwDesiredAccess: 0,
            dwShareMode: FileShareRead | FileShareWrite | FileShareDelete,
            lpSecurityAttributes: 0, dwCreationDisposition: OpenExisting,
            dwFlagsAndAttributes: FileFlagBackupSemantics, hTemplateFile: 0);
        // CreateFileW signals failure with INVALID_HANDLE_VALUE, which is -1; 0 is rejected as
        // well.
        if (handle == -1 || handle == 0)
        {
            return null;
        }

        try
        {
            var buffer = new System.Text.StringBuilder(512);
            // The call returns the characters written, or the size needed including the terminator
            // when the buffer is too small, so a result at or above capacity means a retry; a
            // 600-character need gives a new buffer of 602.
            var len = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, 0);
            if (len == 0)
            {
                return null;
            }

            if (len >= (uint)buffer.Capacity)
            {
                buffer = new System.Text.StringBuilder((int)len + 2);
                len = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, 0);
                if (len == 0)
                {
                    return null;
                }
            }

            var full = buffer.ToString();
            const string UncPrefix = @"\\?\UNC\";
            if (full.StartsWith(UncPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // A share path such as \\?\UNC\server\share\a.xlsx becomes \\server\share\a.xlsx.
                return @"\\" + full[UncPrefix.Length..];
            }

            const string LocalPrefix = @"\\?\";
            if (full.StartsWith(LocalPrefix, StringComparison.Ordinal))
            {
                // A local path such as \\?\C:\data\a.xlsx becomes C:\data\a.xlsx; the UNC case is
                // tested first because its prefix also starts with \\?\.
                return full[LocalPrefix.Length..];
            }

            return full;
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// A new struct on each read, so HasAccess has its own value to pass by reference.
    /// </summary>
    private static GENERIC_MAPPING FileGenericMapping => new()
    {
        GenericRead = 0x00120089,    // FILE_READ_DATA|READ_CONTROL|SYNCHRONIZE|FILE_READ_ATTRIBUTES|FILE_READ_EA
        GenericWrite = 0x00120116,   // FILE_WRITE_DATA|READ_CONTROL|SYNCHRONIZE|FILE_WRITE_ATTRIBUTES|FILE_WRITE_EA|FILE_APPEND_DATA
        GenericExecute = 0x001200a0, // FILE_EXECUTE|FILE_READ_ATTRIBUTES|READ_CONTROL|SYNCHRONIZE
        GenericAll = 0x001f01ff,
    };

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetFileSecurityW(
        string lpFileName, uint requestedInformation,
        byte[]? pSecurityDescriptor, uint nLength, out uint lpnLengthNeeded);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenThreadToken(
        nint threadHandle, uint desiredAccess, bool openAsSelf, out nint tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AccessCheck(
        byte[] pSecurityDescriptor, nint clientToken, uint desiredAccess,
        ref GENERIC_MAPPING genericMapping, byte[] privilegeSet, ref uint privilegeSetLength,
        out uint grantedAccess, out bool accessStatus);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentThread();

    /// <summary>Reads a file's owner/group/DACL into a self-relative security descriptor buffer.
    /// Returns null if it can't be read (caller fail-closed: treat as not readable).</summary>
    public static byte[]? TryGetSecurityDescriptor(string path)
    {
        const uint Info = OwnerSecurityInformation | GroupSecurityInformation | DaclSecurityInformation;
        // This call passes no buffer and is made only to learn the required size; a zero size
        // means the descriptor can't be read.
        GetFileSecurityW(path, Info, null, 0, out var needed);
        if (needed == 0)
        {
            return null;
        }

        var buf = new byte[needed];
        // The second call fills the buffer, and a failure here also yields null.
        if (!GetFileSecurityW(path, Info, buf, needed, out _))
        {
            return null;
        }

        return buf;
    }

    /// <summary>Local evaluation of a DACL against the currently-impersonated thread's token.
    /// Returns <see cref="NtfsAccessLevel.None"/> when the thread has no impersonation token.</summary>
    public static NtfsAccessLevel CheckAccessForCurrentImpersonatedThread(byte[] securityDescriptor)
    {
        // openAsSelf makes the token open use the process's own context; a thread that is not
        // impersonating has no thread token, so the call fails and the result is None.
        if (!OpenThreadToken(GetCurrentThread(), TokenQuery, openAsSelf: true, out var token))
        {
            return NtfsAccessLevel.None;
        }

        try
        {
            // Read-write is asked for as one combined request first, and read alone only if that
            // fails, so the highest level the token is granted wins.
            if (HasAccess(securityDescriptor, token, FileWriteData | FileReadData))
            {
                return NtfsAccessLevel.ReadWrite;
            }

            return HasAccess(securityDescriptor, token, FileReadData) ? NtfsAccessLevel.ReadOnly : NtfsAccessLevel.None;
        }
        finally
        {
            CloseHandle(token);
        }
    }

    private static bool HasAccess(byte[] sd, nint token, uint desiredAccess)
    {
        var mapping = FileGenericMapping;
        // Fixed 256-byte privilege-set buffer; if AccessCheck needs more, the call fails and
        // HasAccess returns false.
        var privileges = new byte[256];
        var privilegeLen = (uint)privileges.Length;
        var succeeded = AccessCheck(sd, token, desiredAccess, ref mapping, privileges, ref privilegeLen,
            out _, out bool status);
        // Access counts only when the call itself succeeds and also reports the access as granted.
        return succeeded && status;
    }

    /// <summary>Throws a <see cref="System.ComponentModel.Win32Exception"/> carrying the last
    /// Win32 error for the named operation.</summary>
    public static void ThrowWin32(string context)
    {
        throw new System.ComponentModel.Win32Exception(
            Marshal.GetLastWin32Error(),
            $"{context} failed (Win32Error {Marshal.GetLastWin32Error()}).");
    }

    // ---- NetApi32 / SRVS: share enumeration + per-file open entries ----------------------

    [DllImport("netapi32.dll", EntryPoint = "NetShareGetInfo", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int NetShareGetInfo(
        string? serverName, string netName, uint level, out nint bufPtr);

    /// <summary>
    /// Frees the buffers that NetShareGetInfo, NetShareEnum and NetFileEnum allocate.
    /// </summary>
    [DllImport("netapi32.dll")]
    public static extern int NetApiBufferFree(nint bufPtr);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int NetShareEnum(
        string? serverName, uint level, out nint bufPtr, uint prefMaxLen,
        out uint entriesRead, out uint totalEntries, nint resumeHandle);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int NetFileEnum(
        string? serverName, string? basePath, string? userName, uint level,
        out nint bufPtr, uint prefMaxLen, out uint entriesRead, out uint totalEntries,
        nint resumeHandle);

    /// <summary>
    /// Maps generic rights to file-specific ones for AccessCheck and is filled from
    /// FileGenericMapping.
    /// </summary>
    public struct GENERIC_MAPPING
    {
        public uint GenericRead;
        public uint GenericWrite;
        public uint GenericExecute;
        public uint GenericAll;
    }

    /// <summary>
    /// Sequential layout with the string fields marshaled as wide-string pointers, matching the
    /// level-2 buffer that LocalPathOfShare reads shi2_path from.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SHARE_INFO_2
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string shi2_netname;
        public uint shi2_type;
        [MarshalAs(UnmanagedType.LPWStr)] public string shi2_remark;
        public uint shi2_permissions;
        public uint shi2_max_uses;
        public uint shi2_current_uses;
        [MarshalAs(UnmanagedType.LPWStr)] public string shi2_path;
        [MarshalAs(UnmanagedType.LPWStr)] public string shi2_passwd;
    }

    public struct SHARE_INFO_1005
    {
        public uint shi1005_flags;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FILE_INFO_3
    {
        public uint fi3_id;
        public uint fi3_permissions;
        public uint fi3_num_locks;
        [MarshalAs(UnmanagedType.LPWStr)] public string fi3_pathname;
        [MarshalAs(UnmanagedType.LPWStr)] public string fi3_username;
    }

    /// <summary>Uppercase form of a path for room-key normalization, so lookups that differ only
    /// by case map to the same key.</summary>
    public static string UppercasePath(string path) => path.ToUpperInvariant();

    /// <summary>Stable opaque room key: SHA-256 of the UTF-16 bytes of the uppercased canonical
    /// path, hex-encoded lowercase.</summary>
    public static string RoomKeyFor(string canonicalPath)
    {
        // Uppercasing first means C:\Data\A.xlsx and c:\data\a.xlsx give the same 64-character
        // key.
        var seed = UppercasePath(canonicalPath);
        var bytes = Encoding.Unicode.GetBytes(seed);
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }
}
