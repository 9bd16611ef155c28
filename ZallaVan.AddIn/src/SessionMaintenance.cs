using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZallaVan.AddIn;

/// <summary>
/// Session-directory housekeeping for the add-in's crash recovery. Pure
/// filesystem operations with no Excel or COM dependency: a per-session lock
/// marks an active session, a dirty marker records unsaved staged changes, and
/// expiry works from file timestamps alone.
/// </summary>
public static class SessionMaintenance
{
    /// <summary>
    /// How long an unlocked session directory is kept after its last write
    /// before pruning.
    /// </summary>
    public static readonly TimeSpan ClosedSessionLifetime = TimeSpan.FromHours(24);

    /// <summary>Hard age ceiling for recoveries (30 days).</summary>
    public static readonly TimeSpan RecoveryMaxAge = TimeSpan.FromDays(30);

    /// <summary>Age below which a recovery is protected from size-cap pruning (7 days).</summary>
    public static readonly TimeSpan RecoveryProtectedAge = TimeSpan.FromDays(7);

    /// <summary>Recovery total size cap in bytes: 500 MB.</summary>
    public const long RecoveryMaxBytes = 500L * 1024 * 1024;

    /// <summary>Recovery file-count cap.</summary>
    public const int RecoveryMaxFiles = 50;

    /// <summary>Name of the session lock file. The lock holder keeps an
    ///  exclusive write lock while the session is active, so a locked file is a live session.</summary>
    public const string ActiveLockFileName = "session.lock";

    /// <summary>Flag file naming the workbook with unsaved staged changes. A crash
    ///  leaves the flag, so the next startup recognises the session as crashed
    ///  and preserves a recoverable copy.</summary>
    public const string DirtyMarkerFileName = "session.dirty";

    /// <summary>
    /// Opens and holds the session-lock file, creating it if needed. Returns the
    /// open handle to keep for the whole session, or <c>null</c> if the lock
    /// cannot be taken.
    /// </summary>
    public static FileStream? TryOpenSessionLock(string sessionDir)
    {
        // Any failure here, whether the directory cannot be made or another handle blocks the
        // share mode, is reported as null rather than thrown.
        try
        {
            Directory.CreateDirectory(sessionDir);
            // FileShare.Read lets IsSessionLocked open a probe but refuses its ReadWrite/None
            // request, which is how a held lock is told apart. DeleteOnClose removes the file when
            // the handle closes, so a clean exit leaves no lock file behind.
            return new FileStream(
                Path.Combine(sessionDir, ActiveLockFileName),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.Read,
                bufferSize: 1,
                FileOptions.DeleteOnClose);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// True when another process already holds the session lock — the signal
    /// that a session for this directory is still active. A missing lock file,
    /// or one not held, is inactive.
    /// </summary>
    public static bool IsSessionLocked(string sessionDir)
    {
        string lockPath = Path.Combine(sessionDir, ActiveLockFileName);
        if (!File.Exists(lockPath))
            return false;

        try
        {
            // Opening with FileShare.None fails if any handle is open, including a read-only one,
            // so any open handle on the lock file counts as a live session.
            using var probe = new FileStream(lockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;   // acquired the exclusive lock => nobody else holds it
        }
        catch (IOException)
        {
            return true;    // sharing/lock violation => a live session holds it
        }
        catch
        {
            // An access-denied or path error is not a sharing violation, so the directory is
            // treated as unlocked and may be recovered or purged.
            return false;   // cannot prove liveness => treat as inactive
        }
    }

    /// <summary>Records that a session has staged changes for the named workbook.</summary>
    public static void MarkSessionDirty(string sessionDir, string workbookName)
    {
        try
        {
            Directory.CreateDirectory(sessionDir);
            // FileMode.Create truncates, so the marker always names only the most recently dirtied
            // workbook. WriteThrough asks for the bytes to reach disk, so the marker survives a
            // crash right after the write.
            using var stream = new FileStream(
                Path.Combine(sessionDir, DirtyMarkerFileName),
                FileMode.Create,
                FileAccess.Write,
                FileShare.Read,
                bufferSize: 256,
                FileOptions.WriteThrough);
            using var writer = new StreamWriter(stream);
            writer.Write(workbookName);
        }
        catch
        {
            // Best effort: a marker-write failure must not interrupt the session.
        }
    }

    /// <summary>Clears the session's dirty marker.</summary>
    public static void ClearSessionDirty(string sessionDir)
    {
        try
        {
            string markerPath = Path.Combine(sessionDir, DirtyMarkerFileName);
            if (File.Exists(markerPath))
                File.Delete(markerPath);
        }
        catch
        {
            // A stale marker merely leads to one extra recovery copy.
        }
    }

    /// <summary>
    /// Preserves the last staged state of every crashed dirty session under a
    /// safe recovery name and returns those paths. The per-session lock is the
    /// activity test, while the marker names the crashed workbook. A locked or
    /// clean session is left untouched.
    /// </summary>
    public static IReadOnlyList<string> RecoverCrashedSessions(
        string sessionsRoot,
        string recoveryDir,
        DateTimeOffset now)
    {
        var recovered = new List<string>();
        if (!Directory.Exists(sessionsRoot))
            return recovered;

        foreach (string sessionDir in Directory.GetDirectories(sessionsRoot))
        {
            // A live session is skipped even if dirty, so its files are never copied out from
            // under it.
            if (IsSessionLocked(sessionDir))
                continue;

            string markerPath = Path.Combine(sessionDir, DirtyMarkerFileName);
            if (!File.Exists(markerPath))
                continue;

            try
            {
                // An empty or whitespace marker still recovers, falling back to last-save.xlsx or
                // the newest workbook.
                string workbookName = File.ReadAllText(markerPath).Trim();
                string? source = FindBestRecoveryCandidate(sessionDir, workbookName);
                if (source is not null)
                {
                    Directory.CreateDirectory(recoveryDir);
                    // Only the file name is kept from the marker, so a marker holding a full path
                    // cannot place the copy outside recoveryDir.
                    string baseName = !string.IsNullOrWhiteSpace(workbookName)
                        ? Path.GetFileNameWithoutExtension(workbookName)
                        : Path.GetFileNameWithoutExtension(source);
                    // The stamp has one-second resolution, so two crashed sessions for the same
                    // workbook in one run collide. The loop then appends _1, _2, and so on.
                    string stamp = now.ToLocalTime().ToString("yyyyMMdd_HHmmss");
                    string fileName = $"{baseName}_recovered_{stamp}.xlsx";
                    string destination = Path.Combine(recoveryDir, fileName);
                    int suffix = 0;
                    while (File.Exists(destination))
                        destination = Path.Combine(recoveryDir, $"{baseName}_recovered_{stamp}_{++suffix}.xlsx");

                    // overwrite: false throws if another process claimed the name after the
                    // existence check. The catch then keeps the marker so a later startup retries.
                    File.Copy(source, destination, overwrite: false);
                    recovered.Add(destination);
                }

                // The marker is deleted even when no candidate exists, so an empty dirty session
                // is not retried forever. It is not deleted when the copy fails.
                File.Delete(markerPath);
            }
            catch
            {
                // Preserve the session for another startup attempt on I/O failure.
            }
        }

        return recovered;
    }

    private static string? FindBestRecoveryCandidate(string sessionDir, string recordedName)
    {
        string committed = Path.Combine(sessionDir, "last-save.xlsx");
        string? recorded = string.IsNullOrWhiteSpace(recordedName)
            ? null
            : Path.Combine(sessionDir, Path.GetFileName(recordedName));

        // When both files exist the newer write wins, and a tie goes to the recorded workbook.
        if (recorded is not null && File.Exists(recorded) && File.Exists(committed))
            return File.GetLastWriteTimeUtc(recorded) >= File.GetLastWriteTimeUtc(committed)
                ? recorded
                : committed;
        if (recorded is not null && File.Exists(recorded))
            return recorded;
        if (File.Exists(committed))
            return committed;

        // Fallback: choose the newest workbook-shaped file, excluding
        // ".stage-" temporaries.
        return Directory.EnumerateFiles(sessionDir, "*.xlsx")
            .Where(f => !Path.GetFileName(f).StartsWith(".stage-", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// Removes session directories with no active session lock that are older than
    /// <see cref="ClosedSessionLifetime"/> by directory last-write time. The
    /// directory timestamp alone decides expiry. A locked directory is never
    /// removed. Returns the paths it removed, for diagnostics.
    /// </summary>
    public static IReadOnlyList<string> PurgeClosedSessions(string sessionsRoot, DateTimeOffset now)
    {
        var removed = new List<string>();
        if (!Directory.Exists(sessionsRoot))
            return removed;

        foreach (string sessionDir in Directory.GetDirectories(sessionsRoot))
        {
            if (IsSessionLocked(sessionDir))
                continue;

            // Only the directory timestamp counts. Rewriting a file in place may not update it, so
            // an old directory with recently rewritten files can still be deleted.
            DateTimeOffset lastWrite = Directory.GetLastWriteTimeUtc(sessionDir);
            if (now - lastWrite <= ClosedSessionLifetime)
                continue;

            try
            {
                Directory.Delete(sessionDir, recursive: true);
                removed.Add(sessionDir);
            }
            catch
            {
                // Best effort: a directory that vanished or is still busy is left for next startup.
            }
        }

        return removed;
    }

    /// <summary>
    /// Prunes the recovery directory: entries older than
    /// <see cref="RecoveryMaxAge"/> are removed first, then oldest-first while
    /// the total size or file count exceeds its cap and the oldest entry is past
    /// <see cref="RecoveryProtectedAge"/>. Returns the removed paths.
    /// </summary>
    /// <remarks>
    /// Entries inside the protection window are never removed by the cap pass,
    /// even if the caps remain exceeded.
    /// </remarks>
    public static IReadOnlyList<string> PruneRecovery(
        string recoveryDir,
        DateTimeOffset now,
        long maxBytes = RecoveryMaxBytes,
        int maxFiles = RecoveryMaxFiles)
    {
        var removed = new List<string>();
        if (!Directory.Exists(recoveryDir))
            return removed;

        // Sorted oldest first, so the cap pass below walks from the oldest entry. The age is taken
        // once from `now`, so a file written after `now` gets a negative age and counts as newest.
        var files = Directory.GetFiles(recoveryDir)
            .Select(f => (Path: f, Age: now - File.GetLastWriteTimeUtc(f), Length: new FileInfo(f).Length))
            .OrderByDescending(f => f.Age)
            .ToList();

        // Age pass: the hard ceiling removes eligible recoveries regardless of
        // the caps, so a quiet under-cap directory is still age-pruned.
        foreach (var f in files.Where(f => f.Age > RecoveryMaxAge))
            if (TryDelete(f.Path))
                removed.Add(f.Path);

        // Cap pass: oldest-first until under both caps, never removing entries
        // inside the 7-day protection window.
        var candidates = files.Where(f => f.Age <= RecoveryMaxAge).ToList();
        // Totals cover only the entries under the age ceiling, whether or not the age pass
        // actually managed to delete the older ones.
        long totalBytes = candidates.Sum(f => f.Length);
        int totalFiles = candidates.Count;
        foreach (var f in candidates)
        {
            if (totalFiles <= maxFiles && totalBytes <= maxBytes)
                break;
            // Because the list is sorted oldest first, the first protected entry means every later
            // one is protected too.
            if (f.Age < RecoveryProtectedAge)
                break;      // everything newer is protected too

            // A failed delete leaves the totals unchanged, so the loop moves on to the next-oldest
            // entry to make up the space.
            if (TryDelete(f.Path))
            {
                removed.Add(f.Path);
                totalBytes -= f.Length;
                totalFiles--;
            }
        }

        return removed;
    }

    private static bool TryDelete(string path)
    {
        try
        {
            File.Delete(path);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
