using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace ZallaVan.Service;

/// <summary>
/// Replaces a room's canonical workbook with a staged file in the same directory, backing up the
/// canonical file first and keeping its read-only flag intact across the swap.
/// </summary>
public sealed class WindowsFileStore : IFileStore
{
    // Ride out momentary contention on the canonical path (an in-flight
    // lock write or a brief scanner/indexer open) with a short growing
    // backoff before treating ReplaceFileW failure as a hard error.
    private static readonly int[] ReplaceRetryDelaysMs = [50, 150, 400, 1000, 1500];

    private readonly BackupStore _backups;
    private readonly string _roomKey;
    private readonly LockManager _locks;

    public WindowsFileStore(string canonicalPath, string roomKey, BackupStore backups, LockManager locks)
    {
        CanonicalPath = Path.GetFullPath(canonicalPath);
        _roomKey = roomKey;
        _backups = backups;
        _locks = locks;
    }

    public string CanonicalPath { get; }

    private string Directory => Path.GetDirectoryName(CanonicalPath)!;

    /// <summary>
    /// Staged files sit beside the canonical file, so the replace stays inside one directory and
    /// volume.
    /// </summary>
    public string StagedPathFor(string commitId) => Path.Combine(Directory, ".zallavan." + commitId + ".tmp");

    public bool StagedFileExists(string commitId) => File.Exists(StagedPathFor(commitId));

    public void DeleteStagedFile(string commitId)
    {
        string p = StagedPathFor(commitId);
        if (File.Exists(p)) File.Delete(p);
    }

    // Opens the file for reading only; never mutates it.
    public string ComputeSha256(string path)
    {
        // Sharing ReadWrite and Delete lets hashing proceed while other processes hold the file
        // open or are replacing it.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var sha = SHA256.Create();
        // Lowercase hex, 64 characters, so hashes compare as plain ordinal strings.
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    public void ReplaceWithStaged(string commitId) => ReplaceWithStaged(commitId, CancellationToken.None);

    /// <summary>
    /// Cancellable, bounded-retry swap. <paramref name="ct"/> is checked before
    /// each replace attempt and between retries; the overload above passes
    /// <see cref="CancellationToken.None"/>.
    /// </summary>
    public void ReplaceWithStaged(string commitId, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        string staged = StagedPathFor(commitId);
        if (!File.Exists(staged)) throw new FileNotFoundException("staged file missing", staged);
        // A staged file that is a reparse point is refused before any backup or swap takes place.
        if (Win32.IsReparsePoint(staged))
            throw new UnauthorizedAccessException("staged file must not be a reparse point");

        // Capture a backup of the canonical file before swapping.
        _backups.Capture(_roomKey, CanonicalPath, BackupKind.Swap, commitId);

        ct.ThrowIfCancellationRequested();

        // ReplaceFileW needs write access to the canonical file even when it
        // is read-only, so clear +R around the replace and restore it after.
        // The file's current read-only state is read fresh from disk, and the
        // restore is bounded-retried on a fresh read.
        uint before = Win32.GetFileAttributesW(CanonicalPath);
        // If the attribute read fails, the file is treated as not read-only and nothing is
        // cleared.
        bool cleared = before != Win32.InvalidFileAttributes
            && (before & Win32.FileAttributeReadonly) != 0;
        // The flag is also restored while the sharing lock or the queue pin
        // is held.
        bool restoreFlag = cleared || _locks.LockPresent || _locks.PinOpen;
        if (cleared && !Win32.SetFileAttributesW(
                CanonicalPath, before & ~Win32.FileAttributeReadonly))
            Win32.ThrowWin32("SetFileAttributes(clear +R)");
        try
        {
            // While the sharing lock is held through a canonical write handle,
            // ReplaceFileW's reopen would collide. Release exactly that handle
            // around the replace and reacquire after.
            _locks.WithPinReleased(CanonicalPath, () =>
            {
                int attempt = 0;
                while (true)
                {
                    // Cancellation is re-checked before each attempt.
                    ct.ThrowIfCancellationRequested();
                    // Returning true leaves the retry loop; the lambda's result is not used here.
                    if (Win32.ReplaceFileW(CanonicalPath, staged, null, Win32.ReplacefileIgnoreMergeErrors, 0, 0)) return true;
                    // Sampled immediately at the failing call, before anything
                    // below can clobber the thread-local error code.
                    int err = Marshal.GetLastWin32Error();
                    // Retryable: ERROR_SHARING_VIOLATION (32),
                    // ERROR_ACCESS_DENIED (5), ERROR_LOCK_VIOLATION (33),
                    // ERROR_UNABLE_TO_REMOVE_REPLACED (1175),
                    // ERROR_UNABLE_TO_MOVE_REPLACEMENT (1176).
                    bool retryable = err == 5 || err == 32 || err == 33 || err == 1175 || err == 1176;
                    // Five delays allow six attempts in all, about 3.1 seconds of waiting at most,
                    // before the last error is thrown.
                    if (!retryable || attempt >= ReplaceRetryDelaysMs.Length)
                        throw new Win32Exception(err, $"ReplaceFileW failed (Win32Error {err}).");
                    // WaitOne returns true only when cancellation fires during the delay, which
                    // ends the wait early.
                    if (ct.WaitHandle.WaitOne(ReplaceRetryDelaysMs[attempt])) ct.ThrowIfCancellationRequested();
                    attempt++;
                }
            });
        }
        finally
        {
            // Under the sharing lock +R is the cross-process writer signal;
            // restore it at swap end.
            if (restoreFlag)
            {
                bool restored = false;
                // Four tries with 25, 50, 75 and 100 ms pauses between them, about 250 ms in all.
                for (int i = 0; i < 4; i++)
                {
                    uint after = Win32.GetFileAttributesW(CanonicalPath);
                    if (after != Win32.InvalidFileAttributes
                        && (after & Win32.FileAttributeReadonly) != 0)
                    { restored = true; break; }   // unchanged (+R survived) or already restored
                    if (after != Win32.InvalidFileAttributes
                        && Win32.SetFileAttributesW(CanonicalPath, after | Win32.FileAttributeReadonly))
                    { restored = true; break; }
                    Thread.Sleep(25 * (i + 1));
                }
                // A failure here replaces any exception from the replace itself, since it is
                // thrown from the finally block.
                if (!restored) Win32.ThrowWin32("SetFileAttributes(restore +R)");
            }
        }

        // Pruning runs only after a swap succeeds, and its failures never fail the swap.
        try { _backups.Prune(_roomKey); } catch { /* retention is best-effort housekeeping */ }
    }

    public void Quarantine(string path, string destSuffix)
    {
        string dest = path + destSuffix;
        int n = 0;
        while (File.Exists(dest)) dest = $"{path}{destSuffix}.{++n}";
        File.Move(path, dest);
    }

    public void CaptureOriginal() => _backups.Capture(_roomKey, CanonicalPath, BackupKind.Original, "session");

    public BackupStore Backups => _backups;
}
