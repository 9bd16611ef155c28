/*
 * Admits clients to per-workbook rooms and manages each room's edit journal. A join first
 * canonicalizes the path and checks share enablement, file existence and NTFS access without any
 * lock. Under `_roomCreateGate` it then checks licensing, returns an existing room or recovers and
 * publishes a new one. Eviction runs on the thread pool: it takes the same gate, verifies idleness
 * inside the room actor, releases the file lock, unpublishes the room and disposes it after
 * leaving the gate. `RoomJournal` appends durable newline-terminated lines, tracks its own size
 * for the cap check, scans with corruption counting, and compacts by rewriting to a temp file that
 * replaces the journal.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using ZallaVan.Protocol;

namespace ZallaVan.Service;

/// <summary>
/// Owns the room supervisors. One instance per service process. A room (spec §18) exists
/// while an editor holds it, or while disconnected sessions still own pending operations;
/// claim sweeper and idle timer tear it down.
/// </summary>
public sealed class RoomHost : IDisposable
{
    /// <summary>
    /// Service-wide limits read at admission, such as MaxActiveRooms and MaxJournalBytesPerRoom.
    /// </summary>
    private readonly ServiceConfig _config;
    private readonly IEventLogger _log;
    /// <summary>
    /// Journals live here as "&lt;roomKey&gt;.jsonl", so the same canonical path finds its journal
    /// again after a restart.
    /// </summary>
    private readonly string _journalDir;
    private readonly string _backupDir;

    /// <summary>
    /// Keyed by the room key with ordinal comparison; only code holding `_roomCreateGate` adds or
    /// removes entries, while readers enumerate it without the gate.
    /// </summary>
    private readonly ConcurrentDictionary<string, RoomContext> _rooms = new(StringComparer.Ordinal);
    /// <summary>
    /// Serializes license checks, room creation, publication and eviction, so a join and an
    /// eviction of the same key cannot interleave.
    /// </summary>
    private readonly object _roomCreateGate = new();

    /// <summary>Explicitly enabled canonical paths (spec §18.3). Empty in tests that don't set it.</summary>
    public IReadOnlyList<string> EnabledPaths { get; set; } = Array.Empty<string>();

    /// <summary>Share-caching enforcement (spec §18.4). Tests that don't model SMB pass false;
    /// the pipe service path forces true (enforced regardless of configuration).</summary>
    public bool RequireCachingModeNone { get; set; } = true;

    /// <summary>
    /// Created by Start and disposed by Dispose; each tick asks every live room to enforce its swap
    /// timeout.
    /// </summary>
    private System.Threading.Timer? _swapTimer;

    public RoomHost(ServiceConfig config, IEventLogger log, string journalDir, string backupDir)
    {
        _config = config;
        _log = log;
        _journalDir = journalDir;
        _backupDir = backupDir;
    }

    public IEventLogger Logger => _log;

    public int RoomCount => _rooms.Count;

    /// <summary>
    /// Room key from the canonical path (spec §18): lowercase hex SHA-256 of the
    /// case-normalized NTFS path. Accepts either separator form; callers pass canonical paths.
    /// </summary>
    public static string RoomKeyForPath(string canonicalPath) => Win32.RoomKeyFor(canonicalPath);

    /// <summary>Start background housekeeping: backup-artifact pruning and swap timeout enforcement.</summary>
    public void Start()
    {
        // Uses the same retention numbers as the per-room stores built during creation; any
        // failure is swallowed so the swap timer is still armed.
        try { new BackupStore(_backupDir, 5, 250L * 1024 * 1024, 5L * 1024 * 1024 * 1024).PruneAll(); }
        catch { /* best-effort housekeeping */ }
        // Enumerating ConcurrentDictionary values does not throw on concurrent adds or removes, so
        // a room created or evicted mid-tick may or may not be visited.
        _swapTimer = new System.Threading.Timer(_ =>
        {
            foreach (var room in _rooms.Values) room.CheckSwapTimeout();
        }, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Join or provision the room for a canonical path, with authorization:
    /// share enabled + caching None (spec §18.4) and NTFS access (spec §18.3).
    /// </summary>
    public RoomContext? GetOrCreateRoom(
        JoinRoomRequest join, AuthorIdentity author, out ProtocolError? error,
        Func<string, NtfsAccessLevel>? accessCheck = null,
        // Called INSIDE the create gate, after acceptance. The pipe service uses this to
        // resolve the client's license binding ATOMICALLY with admission. A created room
        // remains pinned/live when zero sessions remain.
        Action<RoomContext>? onAcquired = null)
    {
        // Stays null on every path that returns a room; every null return sets it.
        error = null;
        // Single canonicalizer: reparse/UNC normalization (spec §18.1, §18.2). The pipe service
        // computes this untrusted for the hello binding; authoritative again here under
        // impersonation, where early-failure paths see the CLIENT identity.
        string canonical;
        // Any exception from canonicalization becomes a non-retryable NotEnabled; the exception
        // text goes only to the event log, never to the client.
        try { canonical = ShareEnforcement.CanonicalLocalPath(join.ShareName, join.RelativePath); }
        catch (Exception ex) { _log.Warning((int)EventId.PathNotEnabled, $"join refused: {ex.Message}"); error = new ProtocolError("NotEnabled", "path not eligible", IsRetryable: false); return null; }
        PipeServer.Trace($"host: canonical={canonical}");
        // These checks run before the gate, so slow filesystem or access probes for one join never
        // block other joins or evictions.
        var refusal = ShareEnforcement.Check(join.ShareName, join.RelativePath, canonical,
            EnabledPaths, RequireCachingModeNone);
        if (refusal != ActivationRefusal.None)
        {
            error = RefusalError(refusal, join.ShareName, canonical);
            return null;
        }
        // File.Exists also returns false when existence cannot be determined, for example on an
        // access error, so such cases are reported as "workbook not found".
        if (!File.Exists(canonical))
        {
            error = new ProtocolError("NotEnabled", "workbook not found", IsRetryable: false);
            return null;
        }
        // With no delegate, no NTFS check is made; read-only users are refused with
        // ReadOnlyFallback rather than admitted, and any other level proceeds.
        if (accessCheck is not null)
        {
            var access = accessCheck(canonical);
            if (access == NtfsAccessLevel.None)
            {
                error = new ProtocolError("AccessDenied", "NTFS access denied for workbook", IsRetryable: false);
                return null;
            }
            if (access == NtfsAccessLevel.ReadOnly)
            {
                error = new ProtocolError("ReadOnlyFallback", "user has read-only NTFS access; open in plain Excel", IsRetryable: false);
                return null;
            }
        }

        var key = Win32.RoomKeyFor(canonical);
        lock (_roomCreateGate)
        {
            // Captured before the license check only to choose the denial wording: read-only
            // fallback if the room already exists, plain Excel otherwise.
            var preExisting = _rooms.ContainsKey(key);

            // License decision is CODE-OWNED and evaluated BEFORE the room layer (spec §15).
            var licenses = Licenses;
            if (licenses is not null)
            {
                // Runs for existing rooms too and before the editor-capacity check, so a license
                // denial takes precedence over RateLimited.
                var denial = licenses.CheckJoinAllowed(key, join.ClientInstanceId);
                if (denial is not null) { error = LicenseDenialError(denial.Value, preExisting); return null; }
            }

            // Joining an existing room is limited only by the actor's per-client admission;
            // MaxActiveRooms applies to new rooms only.
            if (_rooms.TryGetValue(key, out var existing))
            {
                if (!existing.Actor.CanAcceptClient(join.ClientInstanceId))
                {
                    error = new ProtocolError("RateLimited", "room editor limit reached", IsRetryable: true);
                    return null;
                }
                onAcquired?.Invoke(existing);
                return existing;
            }
            // Because creation and eviction both happen under the gate, concurrent creations
            // cannot push the published count past the cap.
            if (_rooms.Count >= _config.MaxActiveRooms)
            {
                error = new ProtocolError("NotEnabled", "server room limit reached", IsRetryable: true);
                return null;
            }

            var journalPath = Path.Combine(_journalDir, key + ".jsonl");
            var journal = new RoomJournal(journalPath, _config.MaxJournalBytesPerRoom);
            // The lock is ACTIVATED per room (spec §12), not at service startup.
            var locks = new LockManager(canonical);
            // Each room gets its own BackupStore instance over the shared backup directory, with
            // the same retention numbers used by Start.
            var backups = new BackupStore(_backupDir, 5, 250L * 1024 * 1024, 5L * 1024 * 1024 * 1024);
            var store = new WindowsFileStore(canonical, key, backups, locks);

            RoomActor actor;
            // A room has state if the journal holds bytes or only a quarantine artifact survives;
            // either way recovery, not a fresh actor, decides the starting point.
            var hasState = journal.CurrentBytes > 0 || RoomJournal.HasQuarantineArtifact(journalPath);
            if (hasState)
            {
                var recovered = RoomRecovery.Recover(key, journalPath, store, _config);
                actor = recovered.Actor;
                if (recovered.Report.Quarantined)
                {
                    // Logs the first 12 characters of the room key; the key must be at least that
                    // long or the range throws.
                    _log.Error((int)EventId.JournalQuarantined, $"room {key[..12]}: journal quarantined during recovery ({recovered.Report.Error}).");
                }
            }
            else
            {
                actor = RoomActor.CreateNew(key, journal, store, _config);
            }

            var swaps = new DiskSwapWorker(store, new OpenXmlWorkbookInspector());
            var context = new RoomContext(this, actor, journal, store, locks, swaps);
            PipeServer.Trace($"host: room context created as {System.Security.Principal.WindowsIdentity.GetCurrent().Name}");
            // Binding resolution INSIDE the create gate, before publication: a concurrent
            // join can never observe the room without its license attribution.
            onAcquired?.Invoke(context);
            // Published only after onAcquired returns; if the callback throws, the exception
            // leaves this method and the room is not published.
            _rooms[key] = context;
            _log.Info((int)EventId.RoomActivated, $"room {key[..12]} activated for {author.DisplayName} on {canonical}.");
            return context;
        }
    }

    /// <summary>ZallaVan licensing (spec §15). Null disables code-owned licensing evaluation.</summary>
    public ZallaVan.Licensing.LicenseManager? Licenses { get; set; }

    /// <summary>
    /// LimitReached gets a retry-later message with a fallback that depends on preExisting; every
    /// other reason is reported as LicenseExpired.
    /// </summary>
    private ProtocolError LicenseDenialError(ZallaVan.Licensing.JoinDenialReason reason, bool preExisting)
    {
        if (reason == ZallaVan.Licensing.JoinDenialReason.LimitReached)
        {
            var fallback = preExisting
                ? "For now you can open the file in read-only mode."
                : "For now this file will open in standard Excel (single-user mode).";
            var message = "ZallaVan license limit reached. Please try again later after some users have closed " +
                          "out, or purchase additional concurrency seats. " + fallback;
            // What the client sees.
            return new ProtocolError("LicenseLimitReached", message, IsRetryable: false);
        }
        var expiredMessage = "Your organization's ZallaVan license has expired, or is not valid for this server. " +
                             "Please notify your IT administrator to renew the license.";
        return new ProtocolError("LicenseExpired", expiredMessage, IsRetryable: false);
    }

    /// <summary>
    /// Only ShareCachingEnabled gets its own code and a warning with the remediation command; every
    /// other refusal collapses to a generic NotEnabled logged at Info.
    /// </summary>
    private ProtocolError RefusalError(ActivationRefusal refusal, string shareName, string canonical)
    {
        switch (refusal)
        {
            case ActivationRefusal.ShareCachingEnabled:
                _log.Warning((int)EventId.ShareCachingRefused, $"room refused on share {shareName}: client-side caching enabled. Run: Set-SmbShare -Name {shareName} -CachingMode None");
                return new ProtocolError("ShareCachingEnabled", "share " + shareName + " has client-side caching enabled", IsRetryable: false);
            default:
                _log.Info((int)EventId.PathNotEnabled, $"room refused: {refusal} for {canonical}");
                return new ProtocolError("NotEnabled", "path not enabled for ZallaVan", IsRetryable: false);
        }
    }

    /// <summary>
    /// Tear down a disconnected, idle room: it has no editors, device state is known clean,
    /// no pending disk operation (all reliable clients are gone), no lingering references,
    /// and no lock handle open. This is what makes a later editor usable.
    /// </summary>
    internal void RequestEviction(RoomContext room)
    {
        // Cheap unlocked check; TryEvictRoom repeats it under the gate because a join may land
        // before the queued task runs.
        if (room.HasConnectedClients) return;
        // Off the pipe path: the on-actor callback would block for 20 s if a member were
        // mid-request, and a storm of concurrent disconnects would consume pool threads.
        _ = Task.Run(() => TryEvictRoom(room));
    }

    /// <summary>
    /// Order matters: gate, client re-check, identity check, actor-side verification and unlock,
    /// staged-file cleanup, removal, then disposal outside the gate.
    /// </summary>
    private void TryEvictRoom(RoomContext room)
    {
        bool canEvict;
        // Disposal is deferred to the finally block so room teardown never holds `_roomCreateGate`
        // and never stalls joins for other paths.
        var disposeAfterLeavingGate = false;
        try
        {
            lock (_roomCreateGate)
            {
                // Re-check under the gate: a client may have joined or a request may have pinned
                // the room while this deferred close callback was queued.
                if (room.HasConnectedClients) return;
                // ReferenceEquals skips a stale context whose key now maps to a newer room, so
                // only the published instance can be evicted.
                if (!_rooms.TryGetValue(room.RoomKey, out var current) || !ReferenceEquals(current, room)) return;

                // Verify + deactivate INSIDE the actor's exclusion: no client is joined inside
                // this block, so no smart open can begin and find the room in Initializing —
                // without a per-request lock in request processing.
                canEvict = false;
                // canEvict is read right after this call, so this relies on OnActor running the
                // callback before it returns.
                room.OnActor("evict-and-unlock", () =>
                {
                    // Eviction needs all of these: no connected clients, no active editors, a
                    // canonical file that is not stale, no quarantine, and the Idle phase; any
                    // miss leaves the room published.
                    if (room.HasConnectedClients || room.Actor.ActiveEditorCount > 0 || room.Actor.CanonicalFileStale ||
                        room.Actor.Quarantined || room.Actor.Phase != RoomPhase.Idle) return;
                    // Deactivate disposes the file: every handle — own and the journal's —
                    // and the mapping are released. Nothing references the room at Idle.
                    room.Locks.Deactivate(room.CanonicalPath);
                    // Passes the room's own key as the ignore key; the cleanup still skips the
                    // directory when another live room shares it.
                    DeleteOrphanStagedFiles(room, room.RoomKey);
                    canEvict = true;
                });
                if (!canEvict) return;
                // Removal happens only after the lock is released inside the actor, still under
                // the gate, so a new join for this key creates a fresh room.
                _rooms.TryRemove(room.RoomKey, out _);
                disposeAfterLeavingGate = true;
            }
            _log.Info((int)EventId.RoomEvicted, $"room {room.RoomKey[..12]} evicted; lock released.");
        }
        catch (Exception ex) { _log.Warning((int)EventId.RoomEvicted, $"room {room.RoomKey[..12]} eviction failed: {ex.Message}"); }
        finally
        {
            if (disposeAfterLeavingGate) room.Dispose();
        }
    }

    /// <summary>
    /// Deletes top-level ".zallavan.*.tmp" files in the room's directory unless another published
    /// room shares that directory, compared case-insensitively, because those files may belong to
    /// it.
    /// </summary>
    private void DeleteOrphanStagedFiles(RoomContext room, string? ignoreRoomKey = null)
    {
        // Eviction is per path. A crash can leave the fixed-name staged file anywhere on the
        // share, not only the terminal close path.
        var dir = Path.GetDirectoryName(room.CanonicalPath)!;
        if (_rooms.Values.Any(other => other.RoomKey != room.RoomKey &&
                other.RoomKey != ignoreRoomKey &&
                string.Equals(Path.GetDirectoryName(other.CanonicalPath), dir, StringComparison.OrdinalIgnoreCase)))
            return;
        // Deletion failures are swallowed per file, so one locked file does not stop the rest or
        // fail the eviction.
        foreach (var orphan in Directory.EnumerateFiles(dir, ".zallavan.*.tmp"))
            try { File.Delete(orphan); } catch { /* if unsafe, the room won't evict and operators see the warning */ }
    }

    /// <summary>Startup stale-swap cleanup across enabled shares (spec §17.8).</summary>
    public void CleanupOrphanStagedFiles()
    {
        // Recursive sweep of every enabled path that does not consult published rooms; all
        // enumeration and deletion errors are swallowed, and paths that do not exist are skipped.
        foreach (var enabledPath in EnabledPaths)
        {
            if (!Directory.Exists(enabledPath)) continue;
            try
            {
                foreach (var orphan in Directory.EnumerateFiles(enabledPath, ".zallavan.*.tmp", SearchOption.AllDirectories))
                    try { File.Delete(orphan); } catch { }
            }
            catch { }
        }
    }

    /// <summary>
    /// Stops further timer ticks, then disposes every room directly, with none of the idle checks
    /// eviction applies.
    /// </summary>
    public void Dispose()
    {
        _swapTimer?.Dispose();
        foreach (var (_, room) in _rooms) room.Dispose();
        _rooms.Clear();
    }
}

/// <summary>
/// Per-room JSONL edit journal: seq-assigned EditOps, rebase records, and tombstones.
/// Durable append (flush + fsync) before a committed op is acknowledged (spec §9).
/// </summary>
public sealed class RoomJournal
{
    private readonly string _path;
    /// <summary>
    /// The cap in serialized UTF-8 bytes, compared against CurrentBytes plus the candidate line's
    /// size.
    /// </summary>
    private readonly long _maxBytes;
    // -1 = not measured yet; resynced from disk on first read and after any failed write.
    private long _measuredBytes = -1L;

    public RoomJournal(string path, long maxBytes)
    {
        _path = System.IO.Path.GetFullPath(path);
        _maxBytes = maxBytes;
    }

    public string Path => _path;

    /// <summary>
    /// Exact file size, measured once from disk and thereafter tracked by the bytes this
    /// process wrote. The cap gate reads this — never stat() — so a cap refusal cannot
    /// stall on a dead pipe to a failed-over share.
    /// </summary>
    public long CurrentBytes
    {
        get
        {
            // Measured lazily; a missing file counts as 0 bytes.
            if (_measuredBytes < 0) _measuredBytes = File.Exists(_path) ? new FileInfo(_path).Length : 0;
            return _measuredBytes;
        }
        private set => _measuredBytes = value;
    }

    /// <summary>Serialized line length in bytes — the unit the journal cap is defined over.</summary>
    public long SizeOf(IJournalLine line) => System.Text.Encoding.UTF8.GetByteCount(JournalLineCodec.Serialize(line) + "\n");

    /// <summary>
    /// The cap is inclusive: with 990 bytes written and a 10-byte line, 1000 against a cap of 1000
    /// is allowed, while an 11-byte line is refused.
    /// </summary>
    public bool WouldExceedCap(IJournalLine line) => CurrentBytes + SizeOf(line) > _maxBytes;

    /// <summary>True when recovery evidence exists even if the live journal path is absent.</summary>
    public static bool HasQuarantineArtifact(string journalPath)
    {
        // For "abc.jsonl", a sibling starting with "abc.jsonl.quarantine-", "abc..quarantine-" or
        // "abc.quarantine-" counts, compared case-insensitively; a missing directory yields false.
        var fullPath = System.IO.Path.GetFullPath(journalPath);
        var dir = System.IO.Path.GetDirectoryName(fullPath);
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
        var originalName = System.IO.Path.GetFileName(fullPath);
        var legacyName = System.IO.Path.GetFileNameWithoutExtension(fullPath);
        // The glob only prefilters; the StartsWith checks below decide the match.
        foreach (var candidate in Directory.EnumerateFiles(dir, legacyName + "*quarantine*"))
        {
            var name = System.IO.Path.GetFileName(candidate);
            if (name.StartsWith(originalName + ".quarantine-", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith(legacyName + "..quarantine-", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith(legacyName + ".quarantine-", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    public void Append(IJournalLine line)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(JournalLineCodec.Serialize(line) + "\n");
        try
        {
            // The file is opened per append in Append mode; FileShare.Read lets a concurrent Scan,
            // which shares ReadWrite, read while this writer is open.
            using var fs = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read);
            fs.Write(bytes);
            // Forces the bytes to disk before returning, so a caller that acknowledges after
            // Append acknowledges only durable lines.
            fs.Flush(flushToDisk: true);
            CurrentBytes += bytes.Length;
        }
        catch
        {
            // A failed write may have written part of the line, so the tracked size is discarded
            // and re-measured on the next read.
            _measuredBytes = -1; // unknown -> resync from disk on next read
            throw;
        }
    }

    /// <summary>
    /// Drops the corruption count; callers needing it use ScanWithDiagnostics.
    /// </summary>
    public IReadOnlyList<IJournalLine> Scan()
    {
        var (lines, _) = ScanWithDiagnostics();
        return lines;
    }

    /// <summary>
    /// Parse all recoverable lines. Returns the lines and the number of unparseable
    /// NON-terminal lines recovery skipped (spec §9.4, §17.1).
    /// </summary>
    public (IReadOnlyList<IJournalLine> Lines, int SkippedCorruptNonTerminal) ScanWithDiagnostics()
    {
        var result = new List<IJournalLine>();
        if (!File.Exists(_path)) return (result, 0);
        var rawLines = new List<string>();
        using (var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var reader = new StreamReader(fs, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 4096, leaveOpen: false))
        {
            while (reader.ReadLine() is { } l) rawLines.Add(l);
        }
        // Finds the last non-blank line so a torn final record can be told apart from corruption
        // earlier in the file.
        int lastNonEmpty = -1;
        for (int i = rawLines.Count - 1; i >= 0; i--)
            if (!string.IsNullOrWhiteSpace(rawLines[i])) { lastNonEmpty = i; break; }

        int skipped = 0;
        for (int i = 0; i <= lastNonEmpty; i++)
        {
            var raw = rawLines[i];
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var parsed = JournalLineCodec.TryParse(raw);
            if (parsed is not null) result.Add(parsed);
            else if (i < lastNonEmpty) skipped++; // terminal-line corruption is expected after a crash, not diagnostic
        }
        return (result, skipped);
    }

/// <summary>
/// Compaction (spec §9.3): rewrite the journal keeping only ops above the
/// persisted baseline, so recovery is bounded. Crash-safe — the rewrite lands
/// via an atomically installed journal file. Rebase records are dropped: this only runs
/// when nothing is pending, so no reconnecting client needs them.
/// </summary>
public void Rewrite(RoomHeaderJournalLine header, long retainOpsAboveSeq)
{
    // Keeps only op lines; rebase records, tombstones and the old header are dropped. With
    // retainOpsAboveSeq = 100 and ops 95 to 120, ops 101 to 120 remain.
    var ops = Scan().OfType<OpJournalLine>()
        .Where(l => l.EditOp.Seq > retainOpsAboveSeq).ToList();
    // Fixed temp name; FileMode.Create truncates any leftover from an interrupted rewrite.
    var tmp = _path + ".rewrite";
    long newBytes = 0;
    using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
    {
        // The new header is always the first line, followed by the retained ops in scan order.
        newBytes += Write(fs, header);
        foreach (var op in ops) newBytes += Write(fs, op);
        fs.Flush(flushToDisk: true);
    }
    File.Move(tmp, _path, overwrite: true); // atomic install; the file is never absent
    // Set to the exact byte count just written, so no disk re-measure is needed after compaction.
    CurrentBytes = newBytes;
}

    private static long Write(FileStream fs, IJournalLine line)
    {
        // Uses the same serialization and newline terminator as Append, so sizes match what SizeOf
        // reports.
        var bytes = System.Text.Encoding.UTF8.GetBytes(JournalLineCodec.Serialize(line) + "\n");
        fs.Write(bytes);
        return bytes.Length;
    }
}

/// <summary>An envelope plus the logical client that sent it, for actor routing.</summary>
public sealed record RoutedEnvelope(string ClientInstanceId, ProtocolEnvelope Envelope);

/// <summary>
/// Result of dispatching one request on the room actor. Broadcasts (applied, journaled
/// sequences) are fanned out by the caller; held rejections go back to whichever client
/// submitted them.
/// </summary>
public sealed record DispatchResult(
    ProtocolEnvelope? Reply,
    IReadOnlyList<ProtocolEnvelope> Broadcasts,
    SwapJob? SwapJob = null,
    bool RoomEvicted = false);

/// <summary>Result of the actor's completion handler. The pipe layer fans out and rejects stale held work.</summary>
public sealed record SwapDispatchResult(
    ProtocolEnvelope? CommitterReply,
    IReadOnlyList<ProtocolEnvelope> Broadcasts,
    IReadOnlyList<RoutedEnvelope> HeldRejections,
    bool Quarantined = false);
