using System.Text.RegularExpressions;

namespace ZallaVan.Service;

/// <summary>
/// Backup files under the backups root (ServicePaths.BackupsDir) in &lt;room-hex&gt;\
/// as original-&lt;utc&gt;-&lt;tag&gt;.xlsx / swap-&lt;utc&gt;-&lt;tag&gt;.xlsx. Never touches the lock manager or locks.
/// </summary>
public sealed class BackupStore
{
    public const string OriginalPrefix = "original-";
    public const string SwapPrefix = "swap-";

    private readonly string _root;
    private readonly int _maxSwapsPerRoom;
    private readonly long _maxBytesPerRoom;
    private readonly long _maxGlobalBytes;

    public BackupStore(
        string root,
        int maxSwapsPerRoom = 5,
        long maxBytesPerRoom = 250L * 1024 * 1024,
        long maxGlobalBytes = 5L * 1024 * 1024 * 1024)
    {
        _root = Path.GetFullPath(root);
        // At least one swap backup per room always survives the count cap.
        _maxSwapsPerRoom = Math.Max(1, maxSwapsPerRoom);
        _maxBytesPerRoom = maxBytesPerRoom;
        _maxGlobalBytes = maxGlobalBytes;
    }

    private string RoomDir(string roomKey)
    {
        // Only hex characters pass, so a room key cannot carry separators or ".." out of the
        // backups root.
        if (roomKey.Any(c => !Uri.IsHexDigit(c)))
            throw new ArgumentException("RoomKey must be lowercase hex.", nameof(roomKey));
        return Path.Combine(_root, roomKey);
    }

    /// <summary>Copy the current published file to a timestamped backup.</summary>
    public string Capture(string roomKey, string sourcePath, BackupKind kind, string tag = "")
    {
        var dir = RoomDir(roomKey);
        Directory.CreateDirectory(dir);
        var prefix = kind == BackupKind.Original ? OriginalPrefix : SwapPrefix;
        // The stamp has millisecond resolution. A second capture with the same stamp and tag gets
        // "-1", then "-2", and so on.
        var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmssfff");
        var name = $"{prefix}{stamp}-{tag}.xlsx";
        var dest = Path.Combine(dir, name);
        var nSuffix = 0;
        while (File.Exists(dest)) dest = Path.Combine(dir, $"{prefix}{stamp}-{tag}-{++nSuffix}.xlsx");
        // A plain copy is tried first. If it fails and left nothing useful, the copy is retried
        // with a stream that shares ReadWrite and Delete, so a source held open elsewhere can
        // still be read.
        try { File.Copy(sourcePath, dest, overwrite: false); }
        catch (IOException) when (File.Exists(dest) && new FileInfo(dest).Length > 0)
        {
            throw;
        }
        catch (IOException)
        {
            using (var src = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
                src.CopyTo(dst);
        }
        // A plain copy keeps the source's write time; stamping the capture time makes List's and
        // PruneAll's oldest-first order the capture order for both kinds of copy.
        File.SetLastWriteTimeUtc(dest, DateTime.UtcNow);
        return dest;
    }

    public IReadOnlyList<string> List(string roomKey)
    {
        var dir = RoomDir(roomKey);
        if (!Directory.Exists(dir)) return Array.Empty<string>();
        // Files are ordered oldest first by last write time, and Prune relies on index 0 being the
        // oldest.
        return Directory.GetFiles(dir).OrderBy(f => File.GetLastWriteTimeUtc(f)).ToArray();
    }

    /// <summary>Full path of a specific registered backup file (or null).</summary>
    public string? RestoreSource(string roomKey, string backupFileName)
    {
        // Rejecting separators, ".." and rooted names (such as a drive-qualified "C:name") keeps
        // the resolved path inside the room directory.
        if (backupFileName.Contains('/') || backupFileName.Contains('\\') || backupFileName.Contains("..")
            || Path.IsPathRooted(backupFileName))
            return null;
        var candidate = Path.Combine(RoomDir(roomKey), backupFileName);
        return File.Exists(candidate) ? candidate : null;
    }

    /// <summary>Prune to the cap: keep the original baseline; drop oldest swap backups.</summary>
    public void Prune(string roomKey)
    {
        var all = List(roomKey);
        var swaps = all.Where(f => Path.GetFileName(f).StartsWith(SwapPrefix, StringComparison.Ordinal)).ToList();
        var originals = all.Where(f => Path.GetFileName(f).StartsWith(OriginalPrefix, StringComparison.Ordinal)).ToList();

        long Bytes(IEnumerable<string> fs) => fs.Sum(f => new FileInfo(f).Length);

        var keptSwaps = new List<string>(swaps);
        // Drop oldest swaps over the count cap.
        for (var i = 0; i < swaps.Count - _maxSwapsPerRoom; i++)
        {
            TryDelete(swaps[i]);
            keptSwaps.Remove(swaps[i]);
        }
        // Drop oldest while over the size cap (swaps first; the last original is never dropped).
        while (Bytes(keptSwaps) + Bytes(originals) > _maxBytesPerRoom)
        {
            // Entries leave the lists even when deletion fails, so the loop always ends: either
            // under the cap or with one original left.
            if (keptSwaps.Count > 0) { TryDelete(keptSwaps[0]); keptSwaps.RemoveAt(0); }
            else if (originals.Count > 1) { TryDelete(originals[0]); originals.RemoveAt(0); }
            else break;
        }
    }

    /// <summary>Enforce the global cap across all rooms (called by the service reaper).</summary>
    public void PruneAll()
    {
        if (!Directory.Exists(_root)) return;
        foreach (var room in Directory.GetDirectories(_root)) Prune(Path.GetFileName(room));

        // Global cap: delete oldest overall until under cap. Track files that failed to delete so the loop makes progress instead of livelocking on the same untouchable file.
        var failedDeletes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Sizes are recomputed on every pass, and a file whose size cannot be read counts as zero.
        while (Directory.GetFiles(_root, "*", SearchOption.AllDirectories).Sum(f =>
        {
            try { return new FileInfo(f).Length; } catch { return 0L; }
        }) > _maxGlobalBytes)
        {
            var oldest = Directory.GetFiles(_root, "*", SearchOption.AllDirectories)
                                  .Where(f => !failedDeletes.Contains(f))
                                  .OrderBy(f => { try { return File.GetLastWriteTimeUtc(f); } catch { return DateTime.MaxValue; } })
                                  .FirstOrDefault();
            if (oldest is null) break;
            // A file that will not delete is skipped on later passes. Once every file has been
            // tried, oldest is null and the loop stops.
            if (!TryDelete(oldest)) failedDeletes.Add(oldest);
        }
    }

    private static bool TryDelete(string path)
    {
        // Success means the file is gone afterwards, not merely that Delete did not throw.
        try { File.Delete(path); return !File.Exists(path); } catch { return false; }
    }
}
