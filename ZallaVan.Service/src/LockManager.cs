using System.IO;
using System.Text.Json;
using ZallaVan.Protocol;

namespace ZallaVan.Service;

/// <summary>
/// Lock marker lifecycle. The service owns it. Format:
/// {"roomKey","originalReadOnly","startedUtc","canonicalFileStale","canonicalPath"}.
/// </summary>
public sealed class LockManager : IDisposable
{
    internal sealed record LockRecord(string RoomKey, bool OriginalReadOnly, DateTimeOffset StartedUtc,
                                      bool CanonicalFileStale, string? CanonicalPath = null);

    private const uint InvalidFileAttributes = uint.MaxValue;
    private const uint FileAttributeReadOnly = 1u;
    private const uint GenericRead = 0x80000000u;
    private const uint FileShareReadWrite = 3u;
    private const uint OpenExisting = 3u;
    private const uint FileFlagBackupSemantics = 0x02000000u;

    /// <summary>The lock marker is a path-namespaced sibling -
    /// `.zallavan.{FileName}.lock` - so a second service instance for a
    /// DIFFERENT file in the same directory can no longer overwrite another
    /// live room's marker. The legacy `.zallavan.lock` name is no longer written,
    /// but is still READ and CLEANED so a marker a pre-upgrade service instance
    /// left mid-session is not stranded.</summary>
    private readonly string _lockPath;        // <dir>/.zallavan.<FileName>.lock
    private readonly string _legacyLockPath;  // <dir>/.zallavan.lock
    private IntPtr _pinHandle = IntPtr.Zero;

    public LockManager(string canonicalPath)
    {
        // Assumes a path that has a directory part; the `!` gives no protection against a null
        // directory.
        var directory = Path.GetDirectoryName(canonicalPath)!;
        var fileName = Path.GetFileName(canonicalPath);
        _lockPath = Path.Combine(directory, ".zallavan." + fileName + ".lock");
        _legacyLockPath = Path.Combine(directory, ".zallavan.lock");
    }

    public string LockPath => _lockPath;
    public bool LockPresent => File.Exists(_lockPath);

    /// <summary>Reads a marker's canonical path. Null when unreadable or
    /// blank - callers fall back to their other evidence.</summary>
    internal static string? TryReadCanonicalPath(string markerPath)
    {
        try { return JsonSerializer.Deserialize<LockRecord>(File.ReadAllText(markerPath), ZallaVanJson.Options)?.CanonicalPath; }
        catch { return null; }
    }

    public bool PinOpen => _pinHandle != IntPtr.Zero;

    /// <summary>Activates a live room: harvests the original-readonly record of an
    /// existing marker (per-file or legacy) that belongs to this room, otherwise
    /// takes the canonical's current read-only bit, writes the per-file lock marker,
    /// stamps the canonical's READ-ONLY attribute, and pins the canonical.</summary>
    public void Activate(string roomKey, string canonicalPath, bool canonicalFileStale)
    {
        var attrs = Win32.GetFileAttributesW(canonicalPath);
        bool currentReadOnly = attrs != InvalidFileAttributes && (attrs & FileAttributeReadOnly) != 0u;
        LockRecord? existing = TryReadMarker(_lockPath) ?? TryReadMarker(_legacyLockPath);
        // The stored original bit is reused only when the marker names this room or no room.
        // Otherwise a reactivation after +R was already stamped would record "read-only" as the
        // file's original state.
        bool originalReadOnly = existing is not null && (string.IsNullOrEmpty(existing.RoomKey)
                                     || string.Equals(existing.RoomKey, roomKey, StringComparison.OrdinalIgnoreCase))
            ? existing.OriginalReadOnly
            : currentReadOnly;
        // Reactivation keeps the first StartedUtc rather than resetting it.
        var json = JsonSerializer.Serialize(new LockRecord(roomKey, originalReadOnly, existing?.StartedUtc ?? DateTimeOffset.UtcNow,
            canonicalFileStale, canonicalPath), ZallaVanJson.Options);
        // FileMode.Create truncates an older marker, and FileShare.None keeps readers out while it
        // is written.
        using (var stream = new FileStream(_lockPath, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(stream, encoding: null, bufferSize: -1, leaveOpen: true))
        {
            writer.Write(json);
            writer.Flush();
            // Flush(true) reaches the disk before the canonical goes read-only. After a crash
            // there is then a marker to restore the original bit from.
            stream.Flush(true);
        }
        // Skipped when the file is already read-only, which leaves the recorded original
        // untouched.
        if (!currentReadOnly && !Win32.SetFileAttributesW(canonicalPath, attrs | FileAttributeReadOnly))
            Win32.ThrowWin32("SetFileAttributes(+R)");
        // The pin opens last, only after the marker and attribute are in place; if it throws, the
        // marker and +R remain.
        OpenPin(canonicalPath);
    }

    private static LockRecord? TryReadMarker(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<LockRecord>(File.ReadAllText(path), ZallaVanJson.Options);
        }
        catch { return null; }
    }

    /// <summary>Releases the pin, restores the canonical's original read-only
    /// attribute from the marker (not read-only when no marker is readable),
    /// and removes the marker so a roomless service holds no lock.</summary>
    public void Deactivate(string canonicalPath)
    {
        // Our own handle is released before the attribute is restored and the marker deleted.
        ClosePin();
        // The per-file marker wins over the legacy one when both exist.
        var lockPath = File.Exists(_lockPath) ? _lockPath : File.Exists(_legacyLockPath) ? _legacyLockPath : null;
        LockRecord? record = null;
        try { if (lockPath is not null) record = JsonSerializer.Deserialize<LockRecord>(File.ReadAllText(lockPath), ZallaVanJson.Options); }
        catch { }
        var attrs = Win32.GetFileAttributesW(canonicalPath);
        if (attrs != InvalidFileAttributes)
        {
            // With no readable marker, the file is restored as writable.
            bool wantReadOnly = record?.OriginalReadOnly ?? false;
            bool isReadOnly = (attrs & FileAttributeReadOnly) != 0u;
            if (isReadOnly != wantReadOnly &&
                !Win32.SetFileAttributesW(canonicalPath, (attrs & ~FileAttributeReadOnly) | (wantReadOnly ? FileAttributeReadOnly : 0u)))
                Win32.ThrowWin32("SetFileAttributes(restore)");
        }
        if (lockPath is not null && File.Exists(lockPath)) File.Delete(lockPath);
    }

    public bool IsReadOnly(string canonicalPath)
    {
        var attrs = Win32.GetFileAttributesW(canonicalPath);
        return attrs != InvalidFileAttributes && (attrs & FileAttributeReadOnly) != 0u;
    }

    private void OpenPin(string canonicalPath)
    {
        // Idempotent: a second call keeps the existing handle.
        if (_pinHandle != IntPtr.Zero) return;
        // The share mode allows read and write but not delete, so other processes cannot delete or
        // rename the file while the pin is held.
        _pinHandle = Win32.CreateFileW(canonicalPath, GenericRead, FileShareReadWrite, IntPtr.Zero,
                                 OpenExisting, FileFlagBackupSemantics, IntPtr.Zero);
        // Both invalid results reset the field before throwing, so PinOpen stays false.
        if (_pinHandle == -1 || _pinHandle == 0) // INVALID_HANDLE_VALUE or null handle
        {
            _pinHandle = IntPtr.Zero;
            Win32.ThrowWin32("CreateFileW(pin)");
        }
    }

    private void ClosePin()
    {
        if (_pinHandle != IntPtr.Zero)
        {
            Win32.CloseHandle(_pinHandle);
            _pinHandle = IntPtr.Zero;
        }
    }

    /// <summary>Releases the pin while the action runs (e.g. a canonical
    /// republish that needs every handle on the target closed), then re-pins.</summary>
    public T WithPinReleased<T>(string canonicalPath, Func<T> action)
    {
        bool hadPin = PinOpen;
        if (hadPin) ClosePin();
        // The re-pin in finally also runs when the action throws; a failed re-pin then throws from
        // here.
        try { return action(); }
        finally { if (hadPin) OpenPin(canonicalPath); }
    }

    public void Dispose()
    {
        ClosePin();
    }
}
