using System.Runtime.InteropServices;

namespace ZallaVan.AddIn;

/// <summary>
/// Why a workbook is refused for co-editing.
/// </summary>
public enum EligibilityRefusal
{
    /// <summary>
    /// Means the workbook was not refused. It is the default value of the enum.
    /// </summary>
    None,

    /// <summary>Path is neither a local path nor a UNC path.</summary>
    NotLocalOrUnc,

    /// <summary>Path host is an IP literal.</summary>
    IpLiteralHost,

    /// <summary>Not an .xlsx container.</summary>
    NotXlsx,

    /// <summary>Workbook has an open password.</summary>
    HasPassword,

    /// <summary>Workbook contains external link parts.</summary>
    ExternalLinks,

    /// <summary>DFS path resolves to more than one target.</summary>
    MultiTargetDfs,
}

/// <summary>
/// Decides whether a workbook may be shared in a room, from its path and its file alone.
/// </summary>
public static class Eligibility
{
    /// <summary>First bytes of an OLE compound file: the container Excel writes for an .xlsx
    /// that has an open password.</summary>
    private static readonly byte[] CompoundFileSignature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

    /// <summary>
    /// Returns the first reason <paramref name="path"/> is refused, in the order of
    /// <see cref="EligibilityRefusal"/>, or <see cref="EligibilityRefusal.None"/>. An unreadable
    /// file throws.
    /// </summary>
    public static EligibilityRefusal Check(string path)
    {
        bool unc = path.StartsWith(@"\\", StringComparison.Ordinal);
        if (!unc && !Path.IsPathRooted(path)) return EligibilityRefusal.NotLocalOrUnc;
        if (unc && PathResolution.IsIpLiteralHost(PathResolution.UncHostOf(path))) return EligibilityRefusal.IpLiteralHost;
        if (!string.Equals(Path.GetExtension(path), ".xlsx", StringComparison.OrdinalIgnoreCase))
            return EligibilityRefusal.NotXlsx;

        var head = new byte[CompoundFileSignature.Length];
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
        {
            int read = 0, n;
            while (read < head.Length && (n = stream.Read(head, read, head.Length - read)) > 0) read += n;
        }
        // An encrypted workbook is a compound file; anything else that is not a zip is no .xlsx.
        if (head.SequenceEqual(CompoundFileSignature)) return EligibilityRefusal.HasPassword;
        if (head[0] != (byte)'P' || head[1] != (byte)'K') return EligibilityRefusal.NotXlsx;
        if (WorkbookLinkProbe.HasExternalLinkParts(path)) return EligibilityRefusal.ExternalLinks;
        if (unc && DfsTargetCount(Path.GetDirectoryName(path)!) > 1) return EligibilityRefusal.MultiTargetDfs;
        return EligibilityRefusal.None;
    }

    /// <summary>
    /// Number of targets the DFS client knows for the DFS root or link holding
    /// <paramref name="uncDirectory"/>; 0 when the path is not in DFS. Windows-only: elsewhere
    /// there is no DFS client and the answer is 0.
    /// </summary>
    private static int DfsTargetCount(string uncDirectory)
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return 0;
        if (NetDfsGetClientInfo(uncDirectory, null, null, 2, out IntPtr buffer) != 0) return 0;
        try
        {
            // DFS_INFO_2: EntryPath, Comment, State, NumberOfStorages.
            return Marshal.ReadInt32(buffer, 2 * IntPtr.Size + sizeof(uint));
        }
        finally
        {
            NetApiBufferFree(buffer);
        }
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetDfsGetClientInfo(string dfsEntryPath, string? serverName, string? shareName, int level, out IntPtr buffer);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);
}

/// <summary>
/// The add-in's write decision: either submit an edit as a live cell op or
/// fall through to a staged checkpoint.
/// </summary>
public enum EditPath
{
    /// <summary>
    /// No edit path was chosen.
    /// </summary>
    None,

    /// <summary>
    /// Submitted over the live pipe as a cell op.
    /// </summary>
    LiveCellOp,

    /// <summary>
    /// Staged into the session workbook as a single shifting checkpoint.
    /// </summary>
    ShiftingCheckpoint,

    /// <summary>
    /// Staged as a single non-shifting checkpoint.
    /// </summary>
    NonShiftingCheckpoint,
}
