/*
 * Keeps a user's Excel workbook in step with a workbook on a network share by editing a private
 * local copy and exchanging cell edits with a peer Agent over a named pipe. Single-cell changes
 * caught by the sheet-change handler become pending submits, sent one at a time. Peer ops from the
 * pipe reader are queued and written into cells by a 400 ms WinForms timer pump on Excel's main
 * thread. The same pump advances the committed base sequence, runs settle commits, checkpoints and
 * compaction, and performs gated reloads that swap in a fresh base. Dirty flags decide whether
 * commits can be pure-cell or must be whole-workbook checkpoints.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using ZallaVan.Protocol;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace ZallaVan.AddIn;

/// <summary>
/// One joined room: local file copy, named-pipe connection to the peer Agent, apply pump.
///
/// Thread model (Excel-DNA): all apply/caption work runs on the Excel MAIN thread via a WinForms
/// timer (the main thread is always inside Excel's message loop). Network receive happens on the
/// connection's reader task and is queued. No COM call ever runs on a background thread.
/// </summary>
public sealed partial class RoomSession : IDisposable
{
    private const int MaxBusyRetries = 12;
    private const int MaxSupersededRetries = 4;
    private const int MaxValidationSelfHeals = 1;
    /// <summary>
    /// ApplyPeerOpCore counts non-transient failures per op seq in _applyFailures. On the third
    /// failure of the same op, the session is tainted and the op is dropped (it reports true)
    /// instead of being requeued at the head forever.
    /// </summary>
    private const int TaintFailureThreshold = 3;
    /// <summary>
    /// PollProactiveCompaction commits only once LastAppliedSeq - _baseSnapshotSeq reaches this
    /// many ops. For example, applied 1700 with base 1200 gives 500 and qualifies; applied 1699
    /// does not.
    /// </summary>
    private const long ProactiveCompactionOpThreshold = 500L;
    /// <summary>
    /// Minimum gap between proactive compaction commits, measured from _lastProactiveCompaction,
    /// which is stamped before the commit runs. A failing commit therefore also waits a full minute
    /// before the next try.
    /// </summary>
    private static readonly TimeSpan ProactiveCompactionMinInterval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Minimum gap between settle commits started by the pump, measured from _lastSettleCommit.
    /// This stops a steady trickle of peer ops from causing a commit on every 400 ms tick.
    /// </summary>
    private static readonly TimeSpan SettleCommitMinInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Keys are the low 16 bits of the integer Excel puts in Value2 for an error cell.
    /// ErrorLiteralOf reduces the raw value to these keys. Any code not listed falls back to
    /// "#VALUE!".
    /// </summary>
    private static readonly IReadOnlyDictionary<int, string> ErrorLiterals = new Dictionary<int, string>
    {
        [2000] = "#NULL!",
        [2007] = "#DIV/0!",
        [2015] = "#VALUE!",
        [2023] = "#REF!",
        [2029] = "#NAME?",
        [2036] = "#NUM!",
        [2042] = "#N/A",
    };

    /// <summary>Active connection generation. Every callback captures its generation and is only
    /// consumed while that exact generation is still current.</summary>
    private readonly ConnectionGeneration _connectionGeneration = new();

    /// <summary>Gate that records a pending peer reload and decides when it is due.</summary>
    private readonly IdleReloadGate _reloadGate = new();

    /// <summary>
    /// Every call on this object must happen on the thread that built the session. The constructor
    /// records that thread in _mainThreadId, and the timer pump and RunOnMainStaAsync both run
    /// their work there.
    /// </summary>
    private readonly Excel.Application _app;

    /// <summary>The server name of the network share the workbook lives on. The connection tries
    /// only this server.</summary>
    private readonly string _server;
    /// <summary>
    /// While true, the workbook is being closed by this session itself (failed-join cleanup or the
    /// gated reload swap). Close-event handling elsewhere can use it to tell these closes from a
    /// user close. It is set before, and cleared in a finally after, each such close.
    /// </summary>
    internal bool SuppressCloseHandling;
    private readonly string _shareName;
    private readonly string _relativePath;
    private readonly string _clientInstanceId;
    /// <summary>
    /// Parent folder for both the per-session folders under "sessions" and the shared "Recovery"
    /// folder, where prejoin and emergency copies are written.
    /// </summary>
    private readonly string _sessionsRoot;
    /// <summary>
    /// A fresh folder per session, named by a GUID in "N" format (32 hex digits). It holds the
    /// local workbook copy, commit stage files, last-save.xlsx and the session lock.
    /// SessionMaintenance writes and clears the dirty marker here.
    /// </summary>
    private readonly string _sessionDir;
    /// <summary>
    /// Captured in the constructor, so the session must be built on Excel's main thread.
    /// RunOnMainStaAsync runs work inline only on this thread. WaitExcelInteractive caps its
    /// blocking wait only on this thread.
    /// </summary>
    private readonly int _mainThreadId;
    /// <summary>
    /// Guards _pendingSubmits only. Apply-queue and presence state have their own locks, so the
    /// pipe thread can enqueue peer ops while a submit is being read or changed.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// FIFO of local single-cell edits not yet accepted by the server. The head is the op being
    /// sent. It is only removed by DequeueMatchingSubmit when its ClientOpId still matches, and the
    /// whole queue is cleared by the gated reload.
    /// </summary>
    private readonly LinkedList<PendingSubmit> _pendingSubmits = new();
    /// <summary>
    /// Peer ops waiting to be written into the workbook, in arrival order. The pump takes from the
    /// head and puts a blocked op back at the head, so order is kept across ticks.
    /// </summary>
    private readonly LinkedList<CellEditOp> _pendingApplies = new();
    private readonly object _applyGate = new();
    /// <summary>
    /// Per-seq count of non-transient apply failures. An entry is removed when that op finally
    /// applies, and the map is cleared by the reload swap. It is used only on the main thread, so
    /// it takes no lock.
    /// </summary>
    private readonly Dictionary<long, int> _applyFailures = new();
    /// <summary>
    /// Guards _pendingPresence and the write of _activeEditorCount, since QueuePresence runs on the
    /// pipe thread and the background join/reconnect tasks as well as the main thread.
    /// </summary>
    private readonly object _presenceGate = new();
    private readonly PresenceState _presenceState;
    private readonly PresenceTaskPane _presencePane;
    /// <summary>
    /// Latest presence update not yet shown. QueuePresence merges new updates into it through
    /// PresenceState.Coalesce, and ApplyPresenceOnMainThread takes it and clears it.
    /// </summary>
    private PendingPresenceSnapshot? _pendingPresence;
    /// <summary>
    /// Volatile because QueuePresence writes it from other threads while SharedCaption reads it
    /// without a lock. It starts at 1, and every writer clamps it to at least 1.
    /// </summary>
    private volatile int _activeEditorCount = 1;
    /// <summary>
    /// Handle from SessionMaintenance.TryOpenSessionLock, held for the whole session and released
    /// in Dispose.
    /// </summary>
    private FileStream? _sessionLock;
    private ZallaVanConnection? _connection;
    private Excel.Workbook? _workbook;
    private System.Windows.Forms.Timer? _applyTimer;
    /// <summary>
    /// Stops a tick from nesting inside another. A MessageBox shown from a reload during the pump
    /// runs its own message loop, and the timer keeps ticking in it.
    /// </summary>
    private bool _draining;
    /// <summary>
    /// Caption requested from any thread. The pump reads it, clears it and applies it on the main
    /// thread. A later request overwrites an earlier one that has not been shown yet.
    /// </summary>
    private volatile string? _desiredCaption;
    /// <summary>
    /// Incremented once per pump tick that gets past the guards. Every 25th such tick (about every
    /// 10 s at 400 ms) writes a diagnostics heartbeat.
    /// </summary>
    private int _tickCount;
    /// <summary>
    /// Set 2 s ahead when a COM call is rejected as transiently busy. Until then the pump skips
    /// whole ticks and ExcelBusyWithUserEdit reports busy, so commits and reloads also wait.
    /// </summary>
    private DateTimeOffset _pumpBackoffUntil = DateTimeOffset.MinValue;
    /// <summary>
    /// When untracked dirty state was first seen in an unbroken run. PollAutoCheckpoint waits 2.5 s
    /// from here before committing, and it resets to null whenever the state clears or sync work is
    /// pending.
    /// </summary>
    private DateTimeOffset? _untrackedDirtySince;
    private DateTimeOffset _lastAutoCheckpoint = DateTimeOffset.MinValue;
    private DateTimeOffset _lastProactiveCompaction = DateTimeOffset.MinValue;
    private DateTimeOffset _lastSettleCommit = DateTimeOffset.MinValue;
    /// <summary>
    /// This and the next field throttle the "deferred - user is mid-cell-edit" log lines to at most
    /// one every 5 s.
    /// </summary>
    private DateTimeOffset _lastReloadDeferredLog = DateTimeOffset.MinValue;
    private DateTimeOffset _lastCheckpointDeferredLog = DateTimeOffset.MinValue;
    /// <summary>
    /// Highest seq known to be both in the shared base file and applied locally. The pump raises it
    /// to min(server base, LastAppliedSeq). For example, server base 900, local base 700 and
    /// applied 850 give 850. Settle commit, compaction and close flush compare LastAppliedSeq
    /// against it.
    /// </summary>
    private long _baseSnapshotSeq;
    /// <summary>
    /// Latest base snapshot seq reported by the server through join, catch-up pages, reconnects and
    /// commit events. It is written from several threads with Interlocked and only raised with
    /// Math.Max, except at join and in the reload swap.
    /// </summary>
    private long _serverBaseSnapshotSeq;
    /// <summary>
    /// True when the workbook's unsaved state comes only from tracked single-cell ops (local
    /// submits or applied peer ops) that the server journal already holds. While set, Saved ==
    /// false is not taken as untracked change.
    /// </summary>
    private bool _dirtyFromTrackedOpsOnly;
    /// <summary>
    /// Set when the workbook holds changes that exist as no op: multi-cell or multi-area edits,
    /// tab-order changes, or an unsaved workbook not explained by tracked ops. While set, commits
    /// become checkpoints and further single-cell edits are not submitted.
    /// </summary>
    private bool _hasUntrackedDirty;
    /// <summary>
    /// This flag and the index below describe the scope of untracked edits passed to CommitSync.
    /// The index names the one sheet they touch, and it is null when they span sheets or the sheet
    /// is unknown.
    /// </summary>
    private bool _hasPendingConflictScope;
    private int? _pendingConflictSheetIndex;
    /// <summary>
    /// SHA-256 of the base file last copied in. Catch-up snapshots start from it before the first
    /// page replaces it.
    /// </summary>
    private string _loadedBaseSha256 = string.Empty;
    /// <summary>
    /// Sheet identities in tab order at the last open: CodeName, or Name when CodeName is empty.
    /// HasTabOrderChanged compares the current order against it.
    /// </summary>
    private List<string> _sheetIdentitySnapshot = new();

    /// <summary>Set when the workbook is known to be out of sync with the shared file (a peer op
    /// could not be applied). A tainted session is queued for a gated reload.</summary>
    private bool _sessionTainted;
    /// <summary>
    /// Last value passed to SessionMaintenance, so the marker is written or cleared only on a
    /// change and not on every tick.
    /// </summary>
    private bool _dirtyMarkerSet;
    /// <summary>
    /// 0 or 1, claimed by compare-exchange in ScheduleReconnect so only one reconnect loop runs.
    /// ReconnectAsync sets it back to 0 on success or when the session is disposed.
    /// </summary>
    private int _reconnecting;
    /// <summary>
    /// Set once to 1 by Dispose through Interlocked.Exchange. The pump, pipe callbacks and
    /// reconnect loop all read it and stop doing work once it is set.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Must run on Excel's main thread. It records the thread id, and it creates the WinForms timer
    /// whose Tick fires on the creating thread. The UNC path is split here into server, share and
    /// relative path for the JoinRoom request.
    /// </summary>
    public RoomSession(Excel.Application app, string uncPath, string clientInstanceId, string sessionsRoot, string? originalWorkbookPath = null)
    {
        _app = app;
        _mainThreadId = Environment.CurrentManagedThreadId;
        // originalWorkbookPath = the user's real file; _netPath is the network path of the shared
        // workbook. Both are recognised when closing the open workbook during join.
        _originalPath = originalWorkbookPath ?? uncPath;
        _netPath = uncPath;
        // The server, share and relative path are all taken from the same UNC path. A drive-letter
        // or local path gives whatever PathResolution returns for it.
        _server = PathResolution.UncHostOf(uncPath);
        _shareName = PathResolution.UncShareOf(uncPath);
        _relativePath = PathResolution.UncRelativeOf(uncPath);
        _clientInstanceId = clientInstanceId;
        _sessionsRoot = sessionsRoot;
        // For example <sessionsRoot>\sessions\<32 hex digits>. Each RoomSession gets its own
        // folder, even when the same workbook is joined again.
        _sessionDir = Path.Combine(sessionsRoot, "sessions", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_sessionDir);
        _sessionLock = SessionMaintenance.TryOpenSessionLock(_sessionDir);
        _presenceState = new PresenceState(_clientInstanceId);
        // The pane's dismiss callback only clears presence state. The pane itself is refreshed
        // later from the pump.
        _presencePane = new PresenceTaskPane(() => _presenceState.Dismiss());

        // The apply/caption pump must run on the Excel main thread (COM objects are STA). A WinForms
        // Timer fires its Tick on the thread that created it, so apply and caption work run there.
        _applyTimer = new System.Windows.Forms.Timer { Interval = 400 };
        // The timer starts before JoinAsync runs. Until the join opens _workbook, ticks only find
        // the null-workbook checks and empty queues.
        _applyTimer.Tick += (_, _) => SafeDrainApplyQueue();
        _applyTimer.Start();
    }

    /// <summary>
    /// Empty until the JoinRoom reply arrives. ScheduleReconnect and LeaveSync do nothing while it
    /// is empty.
    /// </summary>
    public string RoomKey { get; private set; } = string.Empty;
    /// <summary>
    /// Highest seq seen from any source: acks, catch-up pages, applied ops and commit events. Apart
    /// from being set to the base seq at join, it is only ever raised with Math.Max.
    /// </summary>
    public long LastSeenSeq { get; private set; }
    /// <summary>
    /// Layout version stamped on each queued submit and sent with catch-up. If it differs from the
    /// server's on reconnect, a reload is forced instead of a catch-up.
    /// </summary>
    public long CurrentLayoutVersion { get; private set; } = 1;
    /// <summary>
    /// Set alongside _hasUntrackedDirty by untracked edits and by the auto-checkpoint. It blocks
    /// settle commits and compaction, and it is cleared in the reload swap.
    /// </summary>
    public bool Path3Dirty { get; private set; }
    private readonly string _originalPath;
    private readonly string _netPath;
    /// <summary>
    /// The text after " - " in the window caption, for example "shared (3)", "updating" or
    /// "reconnecting".
    /// </summary>
    public string CaptionSuffix { get; private set; } = string.Empty;
    /// <summary>
    /// Path of the private copy inside the session folder, with the same file name as the shared
    /// workbook. It is set during join and reused by every reload.
    /// </summary>
    public string LocalPath { get; private set; } = string.Empty;

    /// <summary>Hook: does the user's open workbook hold local edits that must be preserved to
    /// Recovery before the join closes it?</summary>
    internal Func<bool>? HasPromotionWindowEdits { get; set; }

    /// <summary>True once the join closed the open network/original workbook before opening the
    /// local copy.</summary>
    internal bool NetworkBookClosedDuringJoin { get; private set; }

    // ============================================================
    // Cross-thread handoff. The pipe receive runs off the Excel main thread. It must NEVER
    // apply inline and NEVER call Excel. It queues the notification; the main-thread pump
    // drains and applies.
    //
    // _applyGate keeps the queue order set by the pipe reader and lets the pump stop at the first
    // blocked edit without losing or reordering peer events.
    // ============================================================

    // Caption must update on the main thread (Window.Caption is COM), so the pipe/worker thread
    // only stashes it here; the pump picks it up and applies it.

    private sealed record PendingSubmit(string ClientOpId, long LayoutVersion, int SheetIndex, IReadOnlyList<CellUpdate> Updates);

    /// <summary>
    /// Window state saved before a reload swap and restored afterwards. Zoom is kept as the raw
    /// object Excel returned and written back as is.
    /// </summary>
    private sealed record ViewportState(int SheetIndex, string? SelectionAddress, int ScrollRow, int ScrollColumn, object? Zoom);

    /// <summary>
    /// Result of paging through CatchUp. When ReloadRequired is true, Ops may be partial because
    /// the journal no longer reaches back to the requested cursor.
    /// </summary>
    private sealed record CatchUpSnapshot(List<CellEditOp> Ops, string BaseFileSha256, long CurrentLayoutVersion, long CurrentSeq, long BaseSnapshotSeq, bool ReloadRequired);

    /// <summary>Tracks local edits that are not yet materialized in the shared base workbook by a
    /// committed snapshot, so overlapping peer updates can be skipped.</summary>
    private readonly InFlightTracker _inFlight = new();

    /// <summary>Serialises ordered SubmitCellOp calls.</summary>
    private readonly SemaphoreSlim _oneOpInFlight = new(1, 1);

    /// <summary>
    /// Up to six attempts. A protocol error marked non-retryable is rethrown at once. Any other
    /// failure disposes the connection and waits up to 120 s for Excel to be interactive, and a
    /// timeout there aborts the join. It then backs off 2, 4, 6, 8 and 10 s before attempts 2 to 6.
    /// The sixth failure fails the catch filter and propagates as thrown.
    /// </summary>
    public async Task JoinAsync()
    {
        Exception? lastError = null;
        for (var attempt = 1; attempt <= 6; attempt++)
        {
            try
            {
                await JoinCoreAsync();
                return;
            }
            catch (ZallaVanProtocolException ex) when (!ex.Error.IsRetryable)
            {
                throw;
            }
            catch (Exception ex) when (attempt < 6)
            {
                lastError = ex;
                AddInLog.Info($"join attempt {attempt} failed: {ex.GetType().Name}: {ex.Message}; retrying");
                // The old pipe is dropped. The next JoinCoreAsync advances the generation, so any
                // late callback from this connection is ignored.
                _connection?.Dispose();
                try
                {
                    await WaitExcelInteractiveAsync(TimeSpan.FromSeconds(120));
                }
                catch (TimeoutException timeout)
                {
                    AddInLog.Error("join abandoned: " + timeout.Message);
                    throw;
                }

                await Task.Delay(TimeSpan.FromSeconds(2 * attempt));
            }
        }

        throw lastError!;
    }

    /// <summary>
    /// Runs the function inline when already on the main thread, with exceptions returned as a
    /// faulted task. Otherwise ExcelAsyncUtil.QueueAsMacro runs it when Excel can accept a macro
    /// call, and the task completes from there.
    /// </summary>
    private Task<T> RunOnMainStaAsync<T>(Func<T> action)
    {
        if (Environment.CurrentManagedThreadId == _mainThreadId)
        {
            try
            {
                return Task.FromResult(action());
            }
            catch (Exception ex)
            {
                return Task.FromException<T>(ex);
            }
        }

        // Continuations run asynchronously, so code awaiting this task does not resume inside the
        // Excel macro callback and hold up Excel.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        ExcelAsyncUtil.QueueAsMacro(() =>
        {
            try
            {
                tcs.TrySetResult(action());
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });

        return tcs.Task;
    }

    /// <summary>
    /// Wraps an Action in the generic overload. The dummy true result only carries completion and
    /// exceptions.
    /// </summary>
    private Task RunOnMainStaAsync(Action action) => RunOnMainStaAsync(() =>
    {
        action();
        return true;
    });

    /// <summary>
    /// Waits until Excel is no longer modal or busy before join/retry COM work. Bounded, so a
    /// prompt that is never dismissed surfaces as a <see cref="TimeoutException"/>.
    /// </summary>
    private async Task WaitExcelInteractiveAsync(TimeSpan maxWait)
    {
        // Checks every 500 ms, each check hopping to the main thread. The log line is written only
        // for the first busy check and the matching "interactive again" line only if it was.
        var deadline = DateTimeOffset.UtcNow + maxWait;
        var logged = false;
        while (await RunOnMainStaAsync<bool>(ExcelModalOrBusy))
        {
            if (!logged)
            {
                AddInLog.Info("waiting for Excel to leave its modal state (e.g. the external-links security prompt)");
                logged = true;
            }

            if (DateTimeOffset.UtcNow >= deadline)
            {
                throw new TimeoutException(
                    $"Excel stayed in a modal state for {maxWait.TotalSeconds:F0}s (dismiss the open prompt)");
            }

            // ConfigureAwait(false) keeps the loop on the thread pool, because only the
            // ExcelModalOrBusy check needs the main thread.
            await Task.Delay(500).ConfigureAwait(false);
        }

        if (logged)
        {
            AddInLog.Info("excel interactive again; continuing");
        }
    }

    /// <summary>
    /// Synchronous variant. On the Excel main thread the wait is capped at two seconds so the
    /// message loop is not blocked for long.
    /// </summary>
    private void WaitExcelInteractive(TimeSpan maxWait)
    {
        // Thread.Sleep below blocks the caller. On the main thread that blocks Excel's message
        // loop, so a 120 s request becomes a 2 s wait there, while a background caller keeps the
        // full 120 s.
        var cap = Environment.CurrentManagedThreadId == _mainThreadId && maxWait > TimeSpan.FromSeconds(2)
            ? TimeSpan.FromSeconds(2)
            : maxWait;
        var deadline = DateTimeOffset.UtcNow + cap;
        var logged = false;
        while (ExcelModalOrBusy())
        {
            if (!logged)
            {
                AddInLog.Info("waiting for Excel to leave its modal/busy state");
                logged = true;
            }
            if (DateTimeOffset.UtcNow >= deadline)
            {
                throw new TimeoutException(
                    $"Excel stayed in a modal/busy state for {cap.TotalSeconds:F0}s");
            }
            Thread.Sleep(250);
        }

        if (logged)
        {
            AddInLog.Info("excel interactive again; continuing");
        }
    }

    /// <summary>True when Excel reports not-Ready (modal dialog) or is busy with a user cell edit.</summary>
    private bool ExcelModalOrBusy()
    {
        // A rejected Ready read counts as busy, since Excel can refuse COM calls while it is in a
        // modal or editing state.
        try
        {
            if (!_app.Ready)
            {
                return true;
            }
        }
        catch
        {
            return true;
        }

        return ExcelBusyWithUserEdit();
    }

    /// <summary>Creates a connection whose callbacks are only honoured while its generation is current.</summary>
    private ZallaVanConnection CreateConnection(int generation) => new(_server, _clientInstanceId)
    {
        OnPeerOp = op => { if (IsCurrentConnection(generation)) EnqueuePeerApply(op); },
        OnCommitCompleted = evt => { if (IsCurrentConnection(generation)) OnCommitCompletedFromPipe(evt); },
        OnPresence = presence => { if (IsCurrentConnection(generation)) QueuePresence(presence.ActiveEditorCount, presence.ActiveEditors); },
        OnError = error =>
        {
            if (!IsCurrentConnection(generation))
            {
                return;
            }

            // Do not apply inline/COM here (the notification runs on the pipe reader thread).
            // Schedule a guarded reconnect instead.
            AddInLog.Error("connection/error notification: " + error);
            _desiredCaption = "reconnecting";
            ScheduleReconnect();
        },
    };

    /// <summary>Whether notifications captured for this generation may still be consumed.</summary>
    private bool IsCurrentConnection(int generation) => Volatile.Read(ref _disposed) == 0 && _connectionGeneration.IsCurrent(generation);

    /// <summary>Start at most one reconnect loop for this session.</summary>
    private void ScheduleReconnect()
    {
        // No reconnect is started before the join has a RoomKey or after Dispose. The
        // compare-exchange lets only the first error start a loop, and later errors return while
        // it runs. The loop waits 1.5 s before its first attempt.
        if (Volatile.Read(ref _disposed) != 0 || string.IsNullOrEmpty(RoomKey))
        {
            return;
        }

        if (Interlocked.CompareExchange(ref _reconnecting, 1, 0) != 0)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            await Task.Delay(1500);
            await ReconnectAsync();
        });
    }

    /// <summary>
    /// Order matters. It connects under a new generation, joins, and records the sequence state. It
    /// then closes any workbook an earlier attempt opened, copies and hash-checks the base, and
    /// waits for Excel to be interactive. On the main thread it closes the open network/original
    /// books and opens the copy. Finally it sends ClientReady, catches up and sets the caption.
    /// </summary>
    private async Task JoinCoreAsync()
    {
        AddInLog.Info("join: connecting pipe");

        _connection = CreateConnection(_connectionGeneration.Advance());
        await _connection.ConnectAsync(TimeSpan.FromSeconds(10));

        AddInLog.Info("join: pipe connected; sending JoinRoom");

        var joinReply = await CallAsync(ProtocolEnvelope.Create("JoinRoom",
            new JoinRoomRequest(_shareName, _relativePath, _clientInstanceId)));
        var response = ReadReply<JoinRoomResponse>(joinReply);

        AddInLog.Info($"join: joined room lv={response.CurrentLayoutVersion} seq={response.CurrentSeq}");
        QueuePresence(response.ActiveEditorCount, response.ActiveEditors, updateCaption: false);

        RoomKey = response.RoomKey;
        CurrentLayoutVersion = response.CurrentLayoutVersion;
        _baseSnapshotSeq = response.BaseSnapshotSeq;
        Interlocked.Exchange(ref _serverBaseSnapshotSeq, response.BaseSnapshotSeq);
        // The copied base already contains every op up to BaseSnapshotSeq. Seen and applied
        // sequences therefore start there, and catch-up fetches only the ops after it.
        LastSeenSeq = response.BaseSnapshotSeq;
        _inFlight.Reset(response.BaseSnapshotSeq);

        // A local copy left open by an earlier attempt sits at the same LocalPath, so it is closed
        // before CopyLatestBase writes over that file.
        await RunOnMainStaAsync(CleanupFailedJoinBookSync);

        // Take a private local copy of the shared workbook.
        LocalPath = Path.Combine(_sessionDir, Path.GetFileName(_netPath));
        AddInLog.Info("join: copying base over SMB");
        CopyLatestBase(response.BaseFileSha256);
        _loadedBaseSha256 = response.BaseFileSha256;
        AddInLog.Info("join: base copied and sha verified");

        // Wait for any open Excel prompt to be dismissed before touching workbooks.
        AddInLog.Info("join: waiting for interactive Excel");
        await WaitExcelInteractiveAsync(TimeSpan.FromSeconds(120));

        await RunOnMainStaAsync(() =>
        {
            AddInLog.Info("join: closing network workbooks");

            // Find every open instance of the network or original path.
            var open = _app.Workbooks.Cast<Excel.Workbook>()
                .Where(wb => string.Equals(wb.FullName, _netPath, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(wb.FullName, _originalPath, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Preserve local edits to Recovery before the open workbook is closed.
            if (open.Count > 0 && HasPromotionWindowEdits?.Invoke() == true)
            {
                var rec = Path.Combine(_sessionsRoot, "Recovery");
                Directory.CreateDirectory(rec);
                var preservePath = Path.Combine(rec,
                    $"{Path.GetFileNameWithoutExtension(_netPath)}_prejoin_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx");
                open[0].SaveCopyAs(preservePath);
                AddInLog.Info("join: preserved promotion-window user edits to " + preservePath);
            }

            if (open.Count > 0)
            {
                NetworkBookClosedDuringJoin = true;
            }

            foreach (var wb in open)
            {
                // Closed without saving. Any edits worth keeping were copied to Recovery just
                // above.
                wb.Close(SaveChanges: false);
            }

            AddInLog.Info($"join: network books closed; opening local copy");
            _workbook = _app.Workbooks.Open(LocalPath);
            AddInLog.Info($"join: local copy opened at {LocalPath}");

            // Keeps the session-private copy out of Excel's recent-files list, so it is not
            // reopened outside a session.
            RemoveFromRecentFiles(LocalPath);
            SnapshotSheetOrder();
        });

        // ClientReady is sent only after the local copy is open, so the workbook exists by the
        // time peer ops start arriving on the pipe.
        _connection!.SendFrame(ProtocolEnvelope.Create("ClientReady",
            new ClientReadyNotice(RoomKey, _clientInstanceId)));

        // Catch-up runs only when the server reports pending ops. Its ops are queued for the pump
        // to apply. If the journal was compacted past the base, a gated reload is requested and
        // the caption shows "updating".
        if (response.HasPendingOps)
        {
            var catchUp = await CatchUpAllAsync(response.BaseSnapshotSeq);
            if (catchUp.ReloadRequired)
            {
                _reloadGate.PeerReloadRequired();
                _desiredCaption = "updating";
            }
            else
            {
                foreach (var catchOp in catchUp.Ops)
                {
                    EnqueuePeerApply(catchOp);
                }
            }
        }

        await RunOnMainStaAsync(() =>
        {
            SetCaption(SharedCaption());
            ShowLicenseNoticeOncePerDay(response.LicenseNotice);
        });
    }

    /// <summary>Closes the local workbook a previous join attempt opened. Idempotent - a second
    /// call is a no-op once <c>_workbook</c> is cleared.</summary>
    internal void CleanupFailedJoinBookSync()
    {
        // Returns at once when no workbook is held. Close errors are swallowed, and _workbook is
        // cleared either way, so a retry starts from a clean state.
        if (_workbook is null)
        {
            return;
        }
        SuppressCloseHandling = true;
        try
        {
            _workbook.Close(false);
        }
        catch
        {
        }
        finally
        {
            _workbook = null;
            SuppressCloseHandling = false;
        }
    }

    /// <summary>
    /// Shows a license notice at most once per local calendar day. The marker at
    /// %LOCALAPPDATA%\ZallaVan\last-license-notice.txt stores "yyyy-MM-dd|State". The notice is
    /// skipped when the marker starts with today's date. The marker is written before the message
    /// box, so an interrupted box is not shown again the same day. Any failure is only logged.
    /// </summary>
    private void ShowLicenseNoticeOncePerDay(LicenseNotice? notice)
    {
        if (notice is null)
        {
            return;
        }

        try
        {
            var markerPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZallaVan", "last-license-notice.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(markerPath)!);
            var today = DateTimeOffset.Now.ToString("yyyy-MM-dd");
            if (File.Exists(markerPath) && File.ReadAllText(markerPath).Trim().StartsWith(today, StringComparison.Ordinal))
            {
                return;
            }

            File.WriteAllText(markerPath, today + "|" + notice.State);
            System.Windows.Forms.MessageBox.Show(
                notice.Message,
                "ZallaVan",
                System.Windows.Forms.MessageBoxButtons.OK,
                notice.State == "GracePeriod" ? System.Windows.Forms.MessageBoxIcon.Warning : System.Windows.Forms.MessageBoxIcon.Information);
            AddInLog.Info($"license notice shown ({notice.State}, {notice.DaysRemaining} day(s) remaining)");
        }
        catch (Exception ex)
        {
            AddInLog.Error("license notice failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Called from the pipe reader thread (OnPeerOp) and from the main thread during catch-up. The
    /// lock keeps arrival order for the pump.
    /// </summary>
    internal void EnqueuePeerApply(CellEditOp op)
    {
        lock (_applyGate)
        {
            _pendingApplies.AddLast(op);
        }
    }

    /// <summary>
    /// Puts a blocked op back in front, so ops behind it never overtake it.
    /// </summary>
    private void RequeuePeerApplyAtHead(CellEditOp op)
    {
        lock (_applyGate)
        {
            _pendingApplies.AddFirst(op);
        }
    }

    /// <summary>
    /// One pump tick on the main thread. It applies up to 10 peer ops, advances the base seq, shows
    /// presence and captions, and turns taint into a reload request. It then runs a due reload, a
    /// settle commit or a tracked-dirty resync, and finally the checkpoint and compaction polls.
    /// Any exception is logged and the next tick tries again.
    /// </summary>
    private void SafeDrainApplyQueue()
    {
        if (_draining || Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        if (DateTimeOffset.UtcNow < _pumpBackoffUntil)
        {
            return;
        }

        _draining = true;
        try
        {
            // An unsaved workbook that is not explained by tracked ops holds changes the op
            // capture never recorded, so the session is marked untracked.
            if (_workbook is not null && !_workbook.Saved && !_dirtyFromTrackedOpsOnly)
            {
                _hasUntrackedDirty = true;
                Path3Dirty = true;
            }

            // At most 10 ops per tick, which is up to 25 ops a second at 400 ms, so one tick does
            // not hold Excel's main thread for long.
            DrainPeerAppliesCore(10);

            // A peer op that was skipped because of a local overlap and was never reconciled
            // leaves the local copy out of step, so it taints the session.
            if (_inFlight.HasUnresolvedSkippedGap)
            {
                _sessionTainted = true;
            }

            // The base moves only when the server's base is ahead and local ops are past the local
            // base. For example, server base 900, local base 700: applied 850 gives 850, and
            // applied 1000 gives 900.
            var serverBase = Interlocked.Read(ref _serverBaseSnapshotSeq);
            if (serverBase > _baseSnapshotSeq && _inFlight.LastAppliedSeq > _baseSnapshotSeq)
            {
                _baseSnapshotSeq = Math.Min(serverBase, _inFlight.LastAppliedSeq);
            }

            ApplyPresenceOnMainThread();

            if (++_tickCount % 25 == 0)
            {
                LogDiagnosticsHeartbeat();
            }

            // Taint becomes a reload request here. While it stays set, each tick asks the gate
            // again until a reload clears it.
            if (_sessionTainted && !_reloadGate.IsReloadDue())
            {
                _reloadGate.PeerReloadRequired();
            }

            if (_reloadGate.IsReloadDue())
            {
                ReloadWhenIdleSync(forceImmediate: false);
            }

            // Read once and cleared before applying, so a caption queued from another thread
            // during SetCaption is kept for the next tick.
            var caption = _desiredCaption;
            if (caption is not null)
            {
                _desiredCaption = null;
                SetCaption(caption);
            }

            var now = DateTimeOffset.UtcNow;
            // Settle commit: every local change is tracked, nothing is queued or in flight,
            // applied ops are past the base, 10 s have passed since the last one, and the user is
            // not editing. It then does a silent pure-cell commit (false = not a checkpoint) so
            // the shared base catches up.
            if (_workbook is not null
                && !_sessionTainted
                && !_reloadGate.IsReloadDue()
                && _dirtyFromTrackedOpsOnly
                && !Path3Dirty
                && !_hasUntrackedDirty
                && !_inFlight.HasInFlight
                && !HasPendingSubmits()
                && PendingApplyCount() == 0
                && _inFlight.LastAppliedSeq > _baseSnapshotSeq
                && now - _lastSettleCommit >= SettleCommitMinInterval
                && !ExcelBusyWithUserEdit())
            {
                _lastSettleCommit = now;
                AddInLog.Info("settle commit: tracked ops applied -> silent pure-cell commit");
                CommitSync(false, null, null);
                AddInLog.Info("settle commit: finished");
            }

            // When every tracked op is already in the base (applied <= base), the tracked-only
            // flag is dropped and Saved is forced true. Excel's dirty bit then matches the shared
            // file, and the next tick does not take it as an untracked change.
            if (_workbook is not null
                && !_sessionTainted
                && !_reloadGate.IsReloadDue()
                && _dirtyFromTrackedOpsOnly
                && !Path3Dirty
                && !_hasUntrackedDirty
                && !_inFlight.HasInFlight
                && !HasPendingSubmits()
                && PendingApplyCount() == 0
                && _inFlight.LastAppliedSeq <= _baseSnapshotSeq
                && !ExcelBusyWithUserEdit())
            {
                _dirtyFromTrackedOpsOnly = false;
                try
                {
                    _workbook.Saved = true;
                }
                catch
                {
                }

                AddInLog.Info("tracked-dirty flag resynced: all tracked ops are committed");
            }

            // These polls run on every tick but each returns early unless its own conditions hold,
            // so their order here only decides which commit can run first in a tick.
            PollAutoCheckpoint();
            PollProactiveCompaction();
            RefreshDirtySessionMarker();
        }
        catch (Exception ex)
        {
            AddInLog.Error("apply pump failed: " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            // Cleared in finally, so one failing tick cannot stop the pump.
            _draining = false;
        }
    }

    /// <summary>
    /// Returns true when the queue is empty, and false when an op is blocked or items remain after
    /// maxCount. Each op is taken out under the lock but applied outside it, so the pipe thread can
    /// keep enqueuing during slow COM writes. A refused op or a transient busy rejection puts the
    /// op back at the head. A busy rejection also sets a 2 s backoff.
    /// </summary>
    private bool DrainPeerAppliesCore(int maxCount)
    {
        var processed = 0;
        // With maxCount 10, the body runs for 10 ops at most. When the limit is hit, the final
        // check below decides the return value.
        while (processed++ < maxCount)
        {
            CellEditOp op;
            lock (_applyGate)
            {
                if (_pendingApplies.First is null)
                {
                    return true;
                }

                op = _pendingApplies.First.Value;
                _pendingApplies.RemoveFirst();
            }

            try
            {
                if (!ApplyPeerOpCore(op))
                {
                    RequeuePeerApplyAtHead(op);
                    return false;
                }
            }
            catch (Exception ex) when (IsExcelTransientBusy(ex))
            {
                _pumpBackoffUntil = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(2);
                RequeuePeerApplyAtHead(op);
                return false;
            }
        }

        lock (_applyGate)
        {
            return _pendingApplies.Count == 0;
        }
    }

    /// <summary>
    /// Writes a pump-state line. Ready and the id-18 control are each read in their own try, so a
    /// rejection is logged as REJECT plus its HRESULT in hex and the rest of the line still goes
    /// out.
    /// </summary>
    private void LogDiagnosticsHeartbeat()
    {
        try
        {
            string ready;
            try
            {
                ready = _app.Ready.ToString();
            }
            catch (Exception ex)
            {
                ready = "REJECT:" + (ex is COMException com ? com.HResult.ToString("X") : ex.GetType().Name);
            }

            string editControl;
            try
            {
                editControl = _app.CommandBars.FindControl(Missing.Value, 18).Enabled.ToString();
            }
            catch (Exception ex)
            {
                editControl = "REJECT:" + (ex is COMException com ? com.HResult.ToString("X") : ex.GetType().Name);
            }

            var saved = _workbook is not null ? _workbook.Saved.ToString() : "<null>";
            AddInLog.Info(
                $"pump tick #{_tickCount}: saved={saved} flag={_dirtyFromTrackedOpsOnly} untracked={_hasUntrackedDirty} " +
                $"path3={Path3Dirty} inFlight={_inFlight.HasInFlight} pendingSubmits={HasPendingSubmits()} " +
                $"applied={_inFlight.LastAppliedSeq} base={_baseSnapshotSeq} gateDue={_reloadGate.IsReloadDue()} " +
                $"pendingOps={PendingApplyCount()} tainted={_sessionTainted} ready={ready} ctl18={editControl}");
        }
        catch (Exception ex)
        {
            AddInLog.Info($"pump tick #{_tickCount}: diagnostics failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private int PendingApplyCount()
    {
        lock (_applyGate)
        {
            return _pendingApplies.Count;
        }
    }

    private bool HasPendingSubmits()
    {
        lock (_gate)
        {
            return _pendingSubmits.Count > 0;
        }
    }

    /// <summary>
    /// Walks the InnerException chain for COM errors. The VBA "ignore busy" HRESULT always counts
    /// as transient. Runtime error 1004 counts only if the classifier agrees, given whether Excel
    /// currently looks modal or busy.
    /// </summary>
    private bool IsExcelTransientBusy(Exception ex)
    {
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is COMException com)
            {
                if (com.HResult == ComApplyErrorClassifier.HResultVbaIgnoreBusy)
                {
                    return true;
                }

                if (com.HResult == ComApplyErrorClassifier.HResultExcelRuntime1004)
                {
                    return ComApplyErrorClassifier.IsTransientEditBusy(com.HResult, ExcelModalOrBusy());
                }
            }
        }

        return false;
    }

    /// <summary>
    /// The on-disk marker stays dirty while any local state cannot be rebuilt from the server:
    /// untracked changes, unsent submits, ops in flight, or an unsaved workbook not explained by
    /// tracked ops.
    /// </summary>
    private void RefreshDirtySessionMarker()
    {
        var dirty = _workbook is not null
            && (Path3Dirty
                || _hasUntrackedDirty
                || HasPendingSubmits()
                || _inFlight.HasInFlight
                || (!_workbook.Saved && !_dirtyFromTrackedOpsOnly));
        SetSessionDirtyMarker(dirty);
    }

    /// <summary>
    /// Calls SessionMaintenance only when the state changes, so repeated calls from every tick cost
    /// nothing.
    /// </summary>
    private void SetSessionDirtyMarker(bool dirty)
    {
        if (dirty == _dirtyMarkerSet)
        {
            return;
        }

        _dirtyMarkerSet = dirty;
        if (dirty)
        {
            SessionMaintenance.MarkSessionDirty(_sessionDir, Path.GetFileName(_netPath));
            return;
        }

        SessionMaintenance.ClearSessionDirty(_sessionDir);
    }

    /// <summary>
    /// Records identities for HasTabOrderChanged. A COM failure keeps the previous snapshot instead
    /// of replacing it with a partial one.
    /// </summary>
    private void SnapshotSheetOrder()
    {
        try
        {
            if (_workbook is null)
            {
                return;
            }

            _sheetIdentitySnapshot = _workbook.Worksheets.Cast<Excel.Worksheet>()
                .Select(ws => !string.IsNullOrEmpty(ws.CodeName) ? ws.CodeName : ws.Name)
                .ToList();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns false when no snapshot exists or COM fails. The ordinal, order-sensitive comparison
    /// detects moved, added or removed sheets, and renames only of sheets without a CodeName.
    /// </summary>
    private bool HasTabOrderChanged()
    {
        try
        {
            if (_workbook is null || _sheetIdentitySnapshot.Count == 0)
            {
                return false;
            }

            var current = _workbook.Worksheets.Cast<Excel.Worksheet>()
                .Select(ws => !string.IsNullOrEmpty(ws.CodeName) ? ws.CodeName : ws.Name)
                .ToList();
            return !current.SequenceEqual(_sheetIdentitySnapshot, StringComparer.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    private static string ComputeSha256Streaming(string path)
    {
        // FileShare.ReadWrite|Delete lets the hash be read while others hold the file open. The
        // lowercase hex matches how the copy and reload code compare hashes, ignoring case.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Up to 3 attempts, sleeping 1 s and then 2 s after an IOException, including a hash mismatch.
    /// The third failure propagates. With an expected hash the copy must match the server's value.
    /// Without one, the share file is hashed again, so a file that changes during the copy fails
    /// and is retried.
    /// </summary>
    private void CopyLatestBase(string? expectedSha256)
    {
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                // FileMode.Create truncates any earlier local copy, and FileShare.None keeps
                // others from reading a half-written file.
                using (var source = new FileStream(_netPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var target = new FileStream(LocalPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    source.CopyTo(target);
                }

                var localSha = ComputeSha256Streaming(LocalPath);
                if (!string.IsNullOrEmpty(expectedSha256))
                {
                    if (!string.Equals(localSha, expectedSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException(
                            $"SMB copy SHA-256 mismatch vs server BaseFileSha256 (got {localSha.Substring(0, 12)}, expected {expectedSha256.Substring(0, 12)}).");
                    }
                }
                else
                {
                    var remoteSha = ComputeSha256Streaming(_netPath);
                    if (!string.Equals(localSha, remoteSha, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("SMB copy failed SHA-256 verification.");
                    }
                }

                return;
            }
            catch (IOException) when (attempt < 3)
            {
                Thread.Sleep(TimeSpan.FromSeconds(attempt));
            }
        }
    }

    /// <summary>
    /// Both call helpers use a fixed 60 s reply timeout and need _connection to be set, which
    /// happens from the join onward.
    /// </summary>
    private async Task<ProtocolEnvelope> CallAsync(ProtocolEnvelope request) =>
        await _connection!.CallAsync(request, TimeSpan.FromSeconds(60));

    private ProtocolEnvelope CallSync(ProtocolEnvelope request) =>
        _connection!.CallSync(request, TimeSpan.FromSeconds(60));

    /// <summary>
    /// A reply carrying an error becomes an InvalidOperationException "code: message", and so does
    /// a reply with no payload of type T.
    /// </summary>
    private static T ReadReply<T>(ProtocolEnvelope reply)
    {
        var error = reply.Error;
        if (error is not null)
        {
            throw new InvalidOperationException(error.Code + ": " + error.Message);
        }

        var payload = reply.ReadPayload<T>();
        if (payload is null)
        {
            throw new InvalidOperationException(typeof(T).Name + " missing from reply");
        }

        return payload;
    }

    /// <summary>
    /// Pages through CatchUp 250 ops at a time, starting after cursor. Each page updates the base
    /// hash and layout, and the seq fields keep their maximum. If the server asks for a reload, or
    /// the cursor is below the base snapshot (those ops were compacted), it returns early with
    /// ReloadRequired. For example, from 100, a page with ops 101 to 350 and HasMore moves the
    /// cursor to 350.
    /// </summary>
    private async Task<CatchUpSnapshot> CatchUpAllAsync(long fromSeq)
    {
        var all = new List<CellEditOp>();
        var cursor = fromSeq;
        var baseSha = _loadedBaseSha256;
        var layoutVersion = CurrentLayoutVersion;
        var seq = LastSeenSeq;
        var baseSeq = _baseSnapshotSeq;
        while (true)
        {
            var page = ReadReply<CatchUpResponse>(await CallAsync(ProtocolEnvelope.Create("CatchUp",
                new CatchUpRequest(RoomKey, _clientInstanceId, CurrentLayoutVersion, cursor, 250))));
            baseSha = page.BaseFileSha256;
            layoutVersion = page.CurrentLayoutVersion;
            seq = Math.Max(seq, page.CurrentSeq);
            baseSeq = Math.Max(baseSeq, page.BaseSnapshotSeq);
            Interlocked.Exchange(ref _serverBaseSnapshotSeq, Math.Max(Interlocked.Read(ref _serverBaseSnapshotSeq), page.BaseSnapshotSeq));

            if (page.ReloadRequired || cursor < page.BaseSnapshotSeq)
            {
                return new CatchUpSnapshot(all, baseSha, layoutVersion, seq, baseSeq, true);
            }

            LastSeenSeq = Math.Max(LastSeenSeq, page.CurrentSeq);
            all.AddRange(page.Ops);
            if (!page.HasMore || page.Ops.Count == 0)
            {
                break;
            }

            cursor = page.Ops[page.Ops.Count - 1].Seq;
        }

        return new CatchUpSnapshot(all, baseSha, layoutVersion, seq, baseSeq, false);
    }

    /// <summary>
    /// Blocking twin of CatchUpAllAsync for main-thread callers. With allowCompactedGap it keeps
    /// paging past a compacted gap, so the reload gets every op the journal still holds while
    /// ReloadRequired stays true.
    /// </summary>
    private CatchUpSnapshot CatchUpAllSync(long fromSeq, bool allowCompactedGap = false)
    {
        var all = new List<CellEditOp>();
        var cursor = fromSeq;
        var baseSha = _loadedBaseSha256;
        var layoutVersion = CurrentLayoutVersion;
        var seq = LastSeenSeq;
        var baseSeq = _baseSnapshotSeq;
        var reloadRequired = false;
        while (true)
        {
            var page = ReadReply<CatchUpResponse>(CallSync(ProtocolEnvelope.Create("CatchUp",
                new CatchUpRequest(RoomKey, _clientInstanceId, CurrentLayoutVersion, cursor, 250))));
            baseSha = page.BaseFileSha256;
            layoutVersion = page.CurrentLayoutVersion;
            seq = Math.Max(seq, page.CurrentSeq);
            baseSeq = Math.Max(baseSeq, page.BaseSnapshotSeq);
            Interlocked.Exchange(ref _serverBaseSnapshotSeq, Math.Max(Interlocked.Read(ref _serverBaseSnapshotSeq), page.BaseSnapshotSeq));

            if (page.ReloadRequired || cursor < page.BaseSnapshotSeq)
            {
                reloadRequired = true;
                if (!allowCompactedGap)
                {
                    return new CatchUpSnapshot(all, baseSha, layoutVersion, seq, baseSeq, true);
                }
            }

            LastSeenSeq = Math.Max(LastSeenSeq, page.CurrentSeq);
            all.AddRange(page.Ops);
            if (!page.HasMore || page.Ops.Count == 0)
            {
                break;
            }

            cursor = page.Ops[page.Ops.Count - 1].Seq;
        }

        return new CatchUpSnapshot(all, baseSha, layoutVersion, seq, baseSeq, reloadRequired);
    }

    public void OnSheetChange(Excel.Worksheet sheet, Excel.Range target)
    {
        try
        {
            OnSheetChangeCore(sheet, target);
        }
        catch (Exception ex)
        {
            AddInLog.Error(
                $"sheet-change capture failed on {sheet.Name}:{target.get_Address(false, false, Excel.XlReferenceStyle.xlA1)}: {ex}");
        }
    }

    /// <summary>
    /// A null or &lt;1 index widens the scope to the whole workbook. The first scoped edit records
    /// its sheet, and an edit on another sheet widens to null. For example, edits on sheets 2 and 2
    /// give 2, then an edit on 3 gives null. Null stays null until ClearConflictScope.
    /// </summary>
    private void RecordConflictScope(int? sheetIndex)
    {
        if (sheetIndex is null or < 1)
        {
            _hasPendingConflictScope = true;
            _pendingConflictSheetIndex = null;
            return;
        }

        if (!_hasPendingConflictScope)
        {
            _hasPendingConflictScope = true;
            _pendingConflictSheetIndex = sheetIndex;
            return;
        }

        if (_pendingConflictSheetIndex != sheetIndex)
        {
            _pendingConflictSheetIndex = null;
        }
    }

    private void ClearConflictScope()
    {
        _hasPendingConflictScope = false;
        _pendingConflictSheetIndex = null;
    }

    /// <summary>
    /// Classifies each change. A tab-order change or a multi-cell/multi-area change marks the
    /// session untracked. Sheets it cannot locate are ignored. Once untracked, single-cell edits
    /// stay untracked because the whole workbook will be checkpointed. Otherwise the cell is
    /// captured, registered in flight and queued for submit.
    /// </summary>
    private void OnSheetChangeCore(Excel.Worksheet sheet, Excel.Range target)
    {
        if (_workbook is null)
        {
            return;
        }

        if (HasTabOrderChanged())
        {
            Path3Dirty = true;
            _hasUntrackedDirty = true;
            _dirtyFromTrackedOpsOnly = false;
            RecordConflictScope(null);
            SetSessionDirtyMarker(true);
            _reloadGate.OnLocalEdit();
            return;
        }

        // The long cast stops overflow on whole-sheet selections: 1,048,576 rows × 16,384 columns
        // is about 17 billion, beyond int range.
        if (target.Areas.Count > 1 || (long)target.Rows.Count * target.Columns.Count > 1)
        {
            Path3Dirty = true;
            _hasUntrackedDirty = true;
            _dirtyFromTrackedOpsOnly = false;
            var index = SheetIndexOf(sheet);
            RecordConflictScope(index < 1 ? null : index);
            SetSessionDirtyMarker(true);
            _reloadGate.OnLocalEdit();
            return;
        }

        var sheetIndex = SheetIndexOf(sheet);
        if (sheetIndex < 1)
        {
            return;
        }

        // Once untracked, a single-cell op would not describe the workbook fully, so the edit only
        // widens the conflict scope.
        if (Path3Dirty || _hasUntrackedDirty)
        {
            Path3Dirty = true;
            _hasUntrackedDirty = true;
            _dirtyFromTrackedOpsOnly = false;
            RecordConflictScope(sheetIndex);
            SetSessionDirtyMarker(true);
            _reloadGate.OnLocalEdit();
            return;
        }

        var update = CaptureCell(target);
        var clientOpId = $"op-{_clientInstanceId}-{Guid.NewGuid():N}";
        // Registered before queueing, so a peer op touching this cell that arrives before the ack
        // is skipped and does not overwrite the local value.
        _inFlight.Register(clientOpId, new[] { new CellCoord(sheetIndex, update.Row, update.Col) });
        if (!Path3Dirty && !_hasUntrackedDirty)
        {
            _dirtyFromTrackedOpsOnly = true;
        }

        lock (_gate)
        {
            _pendingSubmits.AddLast(new PendingSubmit(clientOpId, CurrentLayoutVersion, sheetIndex, new[] { update }));
        }

        SetSessionDirtyMarker(true);
        _reloadGate.OnLocalEdit();
        // Submits run later as an Excel macro, outside the Change event, and each goes through a
        // blocking CallSync.
        ExcelAsyncUtil.QueueAsMacro(DrainPendingSubmits);
    }

    /// <summary>
    /// Sends queued submits head first, one at a time. The head is only peeked, so a failed send
    /// stays queued. Accepted: the op is dequeued and completed with its assigned seq.
    /// LayoutShifted: it is dropped and the session recovers and reloads. JournalFull: a commit
    /// runs, the head's layout version is refreshed and the drain is rescheduled. Other rejects: it
    /// is dropped, marked untracked, and the session recovers and reloads. A thrown error keeps it
    /// for replay after reconnect.
    /// </summary>
    private void DrainPendingSubmits()
    {
        while (true)
        {
            PendingSubmit next;
            lock (_gate)
            {
                // A zero count means another drain holds the send slot, so this one leaves and
                // that one keeps going.
                if (_pendingSubmits.First is null || _oneOpInFlight.CurrentCount == 0)
                {
                    break;
                }

                next = _pendingSubmits.First.Value;
            }

            _oneOpInFlight.Wait();
            try
            {
                var request = ProtocolEnvelope.Create("SubmitCellOp",
                    new SubmitCellOpRequest(RoomKey, _clientInstanceId, next.ClientOpId, next.LayoutVersion, next.SheetIndex, next.Updates));
                var ack = ReadReply<SubmitCellOpAck>(CallSync(request));
                if (ack.Accepted)
                {
                    DequeueMatchingSubmit(next.ClientOpId);
                    // The tracker refusing the ack means local and server state disagree about
                    // this op, so the session is tainted and a reload is requested.
                    if (!_inFlight.CompleteAccepted(next.ClientOpId, ack.AssignedSeq))
                    {
                        _sessionTainted = true;
                        _reloadGate.PeerReloadRequired();
                    }

                    LastSeenSeq = Math.Max(LastSeenSeq, ack.AssignedSeq);
                    continue;
                }

                if (ack.RejectReason == "LayoutShifted")
                {
                    DequeueMatchingSubmit(next.ClientOpId);
                    _inFlight.Abort(next.ClientOpId);
                    RecoverAndReloadSync(
                        "A coworker's edit arrived at the exact same moment as your cell change (they inserted or removed rows or columns). To avoid writing your edit onto the wrong cell, your change was not applied.\n\nThe sheet will now refresh with their latest update - please retype your change.");
                    break;
                }

                if (ack.RejectReason == "JournalFull")
                {
                    var workbookDirty = _workbook?.Saved == false && !_dirtyFromTrackedOpsOnly;
                    // Compacts the journal with a commit: a checkpoint when untracked or
                    // unexplained workbook changes exist, otherwise pure-cell, as CommitFlags
                    // decides.
                    var checkpoint = CommitFlags.JournalFullCompactionIsCheckpoint(Path3Dirty || _hasUntrackedDirty, workbookDirty);
                    CommitSync(checkpoint, null, null);
                    lock (_gate)
                    {
                        var first = _pendingSubmits.First;
                        if (first?.Value is { } pending && pending.ClientOpId == next.ClientOpId)
                        {
                            // The commit can change the layout version, so the same op is
                            // re-stamped with the current one before it is resent.
                            first.Value = next with { LayoutVersion = CurrentLayoutVersion };
                        }
                    }

                    ExcelAsyncUtil.QueueAsMacro(DrainPendingSubmits);
                    break;
                }

                DequeueMatchingSubmit(next.ClientOpId);
                // A true result from Abort taints the session. Either way the edit now exists only
                // in the workbook, so it counts as untracked.
                if (_inFlight.Abort(next.ClientOpId))
                {
                    _sessionTainted = true;
                }

                _hasUntrackedDirty = true;
                _dirtyFromTrackedOpsOnly = false;
                SetSessionDirtyMarker(true);
                RecoverAndReloadSync("ZallaVan could not apply your edit (" + (ack.RejectReason ?? "rejected by server") +
                    "). Your local workbook will be preserved to Recovery before refreshing.");
                break;
            }
            catch (Exception ex)
            {
                AddInLog.Error("submit op failed (retained for reconnect replay): " + ex.GetType().Name + ": " + ex.Message);
                SetSessionDirtyMarker(true);
                _desiredCaption = "reconnecting";
                ScheduleReconnect();
                break;
            }
            finally
            {
                // Released on every exit path, including continue and break, so the next drain can
                // send.
                _oneOpInFlight.Release();
            }
        }
    }

    /// <summary>
    /// Removes the head only if it is still the same op. If a reload cleared or refilled the queue
    /// meanwhile, nothing else is removed.
    /// </summary>
    private void DequeueMatchingSubmit(string clientOpId)
    {
        lock (_gate)
        {
            var first = _pendingSubmits.First;
            if (first?.Value is { } pending && pending.ClientOpId == clientOpId)
            {
                _pendingSubmits.RemoveFirst();
            }
        }
    }

    /// <summary>
    /// A formula cell is sent as its Formula2 text, together with the number format. Any other cell
    /// is sent as a typed value from Value2. HasFormula is tested with "is true", so a non-bool
    /// result counts as no formula, and formula text without a leading '=' is treated as a value.
    /// </summary>
    private CellUpdate CaptureCell(Excel.Range cell)
    {
        int row = cell.Row;
        int col = cell.Column;
        string? numberFormat = cell.NumberFormat as string;
        var hasFormula = false;
        try
        {
            object formulaFlag = cell.HasFormula;
            hasFormula = formulaFlag is true;
        }
        catch
        {
        }

        var formula = hasFormula ? ComLateBind.GetFormula2(cell) : null;
        if (hasFormula && !string.IsNullOrEmpty(formula) && formula.StartsWith('='))
        {
            return new CellUpdate(row, col, formula, null, numberFormat);
        }

        // Value2 gives null for an empty cell, double for numbers (dates included), bool, string,
        // and a negative int for error cells. Anything else is sent as its text.
        object? raw = cell.Value2;
        var value = raw switch
        {
            null => CellValue.Null(),
            double number => CellValue.Number(number),
            bool boolean => CellValue.Boolean(boolean),
            int errorCode when errorCode < 0 => CellValue.ErrorLiteral(ErrorLiteralOf(errorCode)),
            string text => CellValue.Text(text),
            _ => CellValue.Text(raw.ToString() ?? string.Empty),
        };

        return new CellUpdate(row, col, null, value, numberFormat);
    }

    private static string ErrorLiteralOf(int comError)
    {
        // Adding 2^32 turns the negative int into its unsigned value, and the mask keeps the low
        // 16 bits. For example, -2146826281 becomes 0x800A07D7, whose low half 0x07D7 = 2007 maps
        // to "#DIV/0!".
        var code = (int)((comError + 4294967296L) & 0xFFFF);
        return ErrorLiterals.TryGetValue(code, out var literal) ? literal : "#VALUE!";
    }

    /// <summary>
    /// Advances the generation before disposing the old pipe, so its late callbacks are dropped,
    /// then rejoins. A changed layout, or applied seq outside [server base, server current], means
    /// catch-up cannot bridge the gap and a reload is needed. For example, applied 40 with server
    /// base 60 needs a reload. On failure it retries every 3 s until disposed, keeping
    /// _reconnecting set.
    /// </summary>
    private async Task ReconnectAsync()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            Interlocked.Exchange(ref _reconnecting, 0);
            return;
        }

        try
        {
            var generation = _connectionGeneration.Advance();
            _connection?.Dispose();
            var fresh = CreateConnection(generation);
            await fresh.ConnectAsync(TimeSpan.FromSeconds(10));
            _connection = fresh;

            var response = ReadReply<JoinRoomResponse>(await CallAsync(ProtocolEnvelope.Create("JoinRoom",
                new JoinRoomRequest(_shareName, _relativePath, _clientInstanceId))));
            Interlocked.Exchange(ref _serverBaseSnapshotSeq, Math.Max(Interlocked.Read(ref _serverBaseSnapshotSeq), response.BaseSnapshotSeq));

            var needsReload = response.CurrentLayoutVersion != CurrentLayoutVersion
                || _inFlight.LastAppliedSeq < response.BaseSnapshotSeq
                || _inFlight.LastAppliedSeq > response.CurrentSeq;
            // The caption is left alone when a reload is needed, so the "updating" caption set
            // below is what shows.
            QueuePresence(response.ActiveEditorCount, response.ActiveEditors, updateCaption: !needsReload);

            fresh.SendFrame(ProtocolEnvelope.Create("ClientReady", new ClientReadyNotice(RoomKey, _clientInstanceId)));

            if (needsReload)
            {
                _reloadGate.PeerReloadRequired();
                _desiredCaption = "updating";
            }
            else
            {
                var catchUp = await CatchUpAllAsync(_inFlight.LastAppliedSeq);
                if (catchUp.ReloadRequired)
                {
                    _reloadGate.PeerReloadRequired();
                    _desiredCaption = "updating";
                }
                else
                {
                    foreach (var catchOp in catchUp.Ops)
                    {
                        EnqueuePeerApply(catchOp);
                    }
                }
            }

            // Clearing the flag before rescheduling lets a failure in the resumed submit drain
            // start a new reconnect loop.
            Interlocked.Exchange(ref _reconnecting, 0);
            ExcelAsyncUtil.QueueAsMacro(DrainPendingSubmits);
        }
        catch (Exception ex)
        {
            AddInLog.Error("reconnect failed: " + ex.GetType().Name + ": " + ex.Message);
            _desiredCaption = "reconnecting";
            if (Volatile.Read(ref _disposed) == 0)
            {
                await Task.Delay(3000);
                _ = Task.Run(ReconnectAsync);
            }
            else
            {
                Interlocked.Exchange(ref _reconnecting, 0);
            }
        }
    }

    /// <summary>
    /// 1-based position among Worksheets (chart sheets excluded), matched by Name. It returns 0
    /// when no workbook is open or no sheet matches, since FindIndex gives -1.
    /// </summary>
    private int SheetIndexOf(Excel.Worksheet sheet)
    {
        if (_workbook is null)
        {
            return 0;
        }

        var sheets = _workbook.Worksheets.Cast<Excel.Worksheet>().ToList();
        return 1 + sheets.FindIndex(ws => string.Equals(ws.Name, sheet.Name, StringComparison.Ordinal));
    }

    /// <summary>
    /// Index is 1-based. Out of range, no workbook or a COM error all return null, which callers
    /// treat as a missing sheet.
    /// </summary>
    private Excel.Worksheet? FindSheet(int sheetIndex)
    {
        if (_workbook is null)
        {
            return null;
        }

        try
        {
            var sheets = _workbook.Worksheets.Cast<Excel.Worksheet>().ToList();
            return sheetIndex >= 1 && sheetIndex <= sheets.Count ? sheets[sheetIndex - 1] : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns true when the op is consumed (applied, skipped or given up with taint) and false
    /// when it should be retried next tick. Cells with local in-flight edits keep the local value.
    /// If every cell overlaps, the whole op is recorded as skipped. A missing sheet taints the
    /// session.
    /// </summary>
    private bool ApplyPeerOpCore(CellEditOp op)
    {
        var overlapping = _inFlight.OverlappingCells(op);
        var skipped = overlapping.Count > 0 ? new HashSet<CellCoord>(overlapping) : null;
        if (skipped is not null && skipped.Count >= op.Updates.Count)
        {
            _inFlight.RecordSkippedOverlap(op);
            return true;
        }

        var sheet = FindSheet(op.SheetIndex);
        if (sheet is null)
        {
            _sessionTainted = true;
            _reloadGate.PeerReloadRequired();
            AddInLog.Error($"peer apply: sheet {op.SheetIndex} not found for seq {op.Seq} -> tainting session for reload");
            return true;
        }

        // Dirty state present before this write is not from a tracked op, so it is recorded as
        // untracked before the peer write hides it.
        if (_workbook is not null && !_workbook.Saved && !_dirtyFromTrackedOpsOnly)
        {
            _hasUntrackedDirty = true;
            Path3Dirty = true;
        }

        var eventsWereEnabled = true;
        try
        {
            eventsWereEnabled = _app.EnableEvents;
            // Events are off during the writes, so the session's own SheetChange handler does not
            // capture peer values as local edits.
            _app.EnableEvents = false;
        }
        catch
        {
        }

        try
        {
            foreach (var update in op.Updates)
            {
                if (skipped is not null && skipped.Contains(new CellCoord(op.SheetIndex, update.Row, update.Col)))
                {
                    continue;
                }

                var cell = (Excel.Range)sheet.Cells[update.Row, update.Col];
                if (update.NumberFormat is { } numberFormat)
                {
                    // The number format is written before the value, so the value lands under the
                    // format the peer had.
                    cell.NumberFormat = numberFormat;
                }

                if (update.Formula2 is { } formula)
                {
                    ComLateBind.SetFormula2(cell, formula);
                }
                else if (update.Value is { } value)
                {
                    // Number and bool are written as is, and text goes through CellTextEscaper
                    // with the op's number format. Error kinds are written as their literal text,
                    // defaulting to "#VALUE!". Null or mismatched kinds write null, which clears
                    // the cell.
                    object? newValue = value.Kind switch
                    {
                        CellValueKind.Number when value.NumberValue is { } number => number,
                        CellValueKind.Bool when value.BoolValue is { } boolean => boolean,
                        CellValueKind.String when value.StringValue is { } text => CellTextEscaper.FormatStringForValue2(text, update.NumberFormat),
                        CellValueKind.Error => value.StringValue ?? "#VALUE!",
                        _ => null,
                    };
                    cell.Value2 = newValue;
                }
            }

            if (!Path3Dirty && !_hasUntrackedDirty)
            {
                _dirtyFromTrackedOpsOnly = true;
            }

            _applyFailures.Remove(op.Seq);
            // A partly skipped op does not advance LastApplied. It is recorded as a skipped
            // overlap, and a gap left unresolved there later taints the session.
            if (skipped is not null)
            {
                _inFlight.RecordSkippedOverlap(op);
            }
            else
            {
                _inFlight.AdvanceLastApplied(op.Seq);
            }

            LastSeenSeq = Math.Max(LastSeenSeq, op.Seq);
            return true;
        }
        catch (Exception ex) when (IsExcelTransientBusy(ex))
        {
            // Rethrown without counting a failure, so DrainPeerAppliesCore can back off and
            // requeue the op.
            throw;
        }
        catch (Exception ex)
        {
            // The first and second failures return false, so the op is requeued and retried on
            // later ticks. The third taints the session and drops the op so the queue can move on.
            var failures = _applyFailures.TryGetValue(op.Seq, out var previous) ? previous + 1 : 1;
            _applyFailures[op.Seq] = failures;
            if (failures >= TaintFailureThreshold)
            {
                _sessionTainted = true;
                _reloadGate.PeerReloadRequired();
                AddInLog.Error($"peer apply failed {failures}x on seq {op.Seq} ({ex.Message}) -> tainting session for reload");
                return true;
            }

            return false;
        }
        finally
        {
            try
            {
                // Restores the EnableEvents value read before the writes, even after a failure, so
                // events are not left off.
                _app.EnableEvents = eventsWereEnabled;
            }
            catch
            {
            }
        }
    }

    public Task CommitOnSaveAsync()
    {
        CommitOnSaveSync();
        return Task.CompletedTask;
    }

    public void CommitOnSaveSync()
    {
        // A checkpoint (true) unless CommitFlags allows a pure-cell commit. The conflict sheet is
        // passed only when a scope was recorded, and it is null for a workbook-wide scope.
        var workbookDirty = _workbook?.Saved == false && !_dirtyFromTrackedOpsOnly;
        var pureCellAllowed = CommitFlags.IsPureCellCommitAllowed(Path3Dirty || _hasUntrackedDirty, workbookDirty);
        CommitSync(!pureCellAllowed, _hasPendingConflictScope ? _pendingConflictSheetIndex : null, null);
    }

    /// <summary>
    /// Blocks the caller, draining up to 1000 ops per pass with 200 ms sleeps, until the queue is
    /// empty (true) or the deadline passes (false). It ignores the pump's backoff window.
    /// </summary>
    private bool DrainPeerAppliesWithWait(TimeSpan maxWait)
    {
        var deadline = DateTimeOffset.UtcNow + maxWait;
        while (true)
        {
            if (DrainPeerAppliesCore(1000))
            {
                return true;
            }

            if (DateTimeOffset.UtcNow >= deadline)
            {
                return false;
            }

            Thread.Sleep(200);
        }
    }

    /// <summary>
    /// Saves the workbook to a stage file, keeps a copy as last-save.xlsx for Recovery fallback,
    /// and hashes the staged bytes. It then uploads them to .zallavan.&lt;commitId&gt;.tmp beside
    /// the shared workbook and checks the length. It makes four upload tries with 250, 750 and 1500
    /// ms waits, and the fourth IOException propagates. The stage file is always deleted, while the
    /// remote temp file stays for the caller.
    /// </summary>
    private string StageLocalAndUploadWithRetries(string commitId)
    {
        var stagePath = Path.Combine(_sessionDir, ".stage-" + commitId + ".xlsx");
        var lastSavePath = Path.Combine(_sessionDir, "last-save.xlsx");
        var remoteTempPath = Path.Combine(Path.GetDirectoryName(_netPath)!, ".zallavan." + commitId + ".tmp");
        try
        {
            _workbook!.SaveCopyAs(stagePath);
            try
            {
                File.Copy(stagePath, lastSavePath, overwrite: true);
            }
            catch
            {
            }

            var length = new FileInfo(stagePath).Length;
            var sha = ComputeSha256Streaming(stagePath);
            int[] backoffMs = { 250, 750, 1500 };
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using (var source = new FileStream(stagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var target = new FileStream(remoteTempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        source.CopyTo(target);
                        // Flush(true) forces the bytes to disk before the length check and before
                        // the caller acts on the temp file.
                        target.Flush(true);
                    }

                    if (!File.Exists(remoteTempPath) || new FileInfo(remoteTempPath).Length != length)
                    {
                        throw new IOException("remote staged file missing or truncated after upload");
                    }

                    return sha;
                }
                catch (IOException ex) when (attempt < backoffMs.Length)
                {
                    AddInLog.Info($"stage upload attempt {attempt + 1} failed ({ex.Message}); retrying");
                    Thread.Sleep(backoffMs[attempt]);
                }
            }
        }
        finally
        {
            try
            {
                if (File.Exists(stagePath))
                {
                    File.Delete(stagePath);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Blocking reconnect. If the server's layout or seq range no longer matches, local unsynced
    /// work goes through Recovery and a reload and it returns false, and a clean session reloads at
    /// once. Otherwise it raises the base, catches up and drains for up to 2 s. Connect and join
    /// errors propagate.
    /// </summary>
    private bool ReconnectSync(TimeSpan timeout)
    {
        var generation = _connectionGeneration.Advance();
        _connection?.Dispose();
        var fresh = CreateConnection(generation);
        fresh.ConnectSync(timeout);
        _connection = fresh;

        var response = ReadReply<JoinRoomResponse>(fresh.CallSync(ProtocolEnvelope.Create("JoinRoom",
            new JoinRoomRequest(_shareName, _relativePath, _clientInstanceId)), timeout));
        Interlocked.Exchange(ref _serverBaseSnapshotSeq, Math.Max(Interlocked.Read(ref _serverBaseSnapshotSeq), response.BaseSnapshotSeq));
        QueuePresence(response.ActiveEditorCount, response.ActiveEditors);
        fresh.SendFrame(ProtocolEnvelope.Create("ClientReady", new ClientReadyNotice(RoomKey, _clientInstanceId)));

        if (response.CurrentLayoutVersion != CurrentLayoutVersion
            || _inFlight.LastAppliedSeq < response.BaseSnapshotSeq
            || _inFlight.LastAppliedSeq > response.CurrentSeq)
        {
            if (_workbook is not null
                && (Path3Dirty || _hasUntrackedDirty || HasPendingSubmits() || (!_workbook.Saved && !_dirtyFromTrackedOpsOnly)))
            {
                RecoverAndReloadSync(
                    "While your connection was interrupted, coworkers saved newer updates to the shared workbook. To prevent overwriting their work, your offline changes were saved to Recovery before refreshing.");
                return false;
            }

            ReloadWhenIdleSync(forceImmediate: true);
            return true;
        }

        // For example, local base 500, server base 800 and applied 750 give 750, so the base never
        // passes what was applied here.
        _baseSnapshotSeq = Math.Max(_baseSnapshotSeq, Math.Min(response.BaseSnapshotSeq, _inFlight.LastAppliedSeq));
        if (response.HasPendingOps)
        {
            var catchUp = CatchUpAllSync(_inFlight.LastAppliedSeq);
            if (catchUp.ReloadRequired)
            {
                ReloadWhenIdleSync(forceImmediate: true);
                return true;
            }

            foreach (var catchOp in catchUp.Ops)
            {
                EnqueuePeerApply(catchOp);
            }

            DrainPeerAppliesWithWait(TimeSpan.FromSeconds(2));
        }

        return true;
    }

    /// <summary>
    /// Resyncs to the server's layout and seq. If local is ahead or the layout differs, it reloads.
    /// Otherwise it catches up and queues only ops past LastAppliedSeq, since pages can repeat
    /// applied ones, then drains for up to 2 s. Errors are only logged.
    /// </summary>
    private void SelfHealSequenceState(long serverLv, long serverSeq)
    {
        try
        {
            if (_inFlight.LastAppliedSeq > serverSeq || serverLv != CurrentLayoutVersion)
            {
                ReloadWhenIdleSync(forceImmediate: true);
                return;
            }

            var catchUp = CatchUpAllSync(_inFlight.LastAppliedSeq);
            if (catchUp.ReloadRequired)
            {
                ReloadWhenIdleSync(forceImmediate: true);
                return;
            }

            foreach (var catchOp in catchUp.Ops)
            {
                if (catchOp.Seq > _inFlight.LastAppliedSeq)
                {
                    EnqueuePeerApply(catchOp);
                }
            }

            DrainPeerAppliesWithWait(TimeSpan.FromSeconds(2));
        }
        catch (Exception ex)
        {
            AddInLog.Error("self-heal resync failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Compacts only while connected, with a fully clean workbook, nothing queued or in flight, the
    /// user not editing, at least 500 unmaterialized ops, and 60 s since the last try. The
    /// pure-cell commit lets the base catch up with the journal.
    /// </summary>
    private void PollProactiveCompaction()
    {
        try
        {
            if (_workbook is null || _connection is not { IsConnected: true })
            {
                return;
            }

            if (Path3Dirty || _hasUntrackedDirty || _dirtyFromTrackedOpsOnly || !_workbook.Saved)
            {
                return;
            }

            if (_inFlight.HasInFlight || HasPendingSubmits() || ExcelBusyWithUserEdit())
            {
                return;
            }

            if (_inFlight.LastAppliedSeq - _baseSnapshotSeq < ProactiveCompactionOpThreshold)
            {
                return;
            }

            var now = DateTimeOffset.UtcNow;
            if (now - _lastProactiveCompaction < ProactiveCompactionMinInterval)
            {
                return;
            }

            _lastProactiveCompaction = now;
            AddInLog.Info($"proactive compaction: {_inFlight.LastAppliedSeq - _baseSnapshotSeq} unmaterialized ops -> pure-cell commit");
            CommitSync(false, null, null);
        }
        catch (Exception ex)
        {
            AddInLog.Error("proactive compaction failed (will retry later): " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Runs on the pipe reader thread, so it only updates sequence state, presence and reload
    /// requests and never calls Excel. For its own commit it only records the seq. A peer commit
    /// with ForceReloadAllPeers requests a reload with the "updating" caption, and the caption
    /// update from presence is skipped.
    /// </summary>
    private void OnCommitCompletedFromPipe(CommitCompletedEvent evt)
    {
        Interlocked.Exchange(ref _serverBaseSnapshotSeq, Math.Max(Interlocked.Read(ref _serverBaseSnapshotSeq), evt.NewBaseSnapshotSeq));
        AddInLog.Info(
            $"commit-completed: lv={evt.NewLayoutVersion} force={evt.ForceReloadAllPeers} author={evt.AuthorClientId ?? "<null>"} me={_clientInstanceId}");

        if (string.Equals(evt.AuthorClientId, _clientInstanceId, StringComparison.Ordinal))
        {
            LastSeenSeq = Math.Max(LastSeenSeq, evt.CurrentSeq);
            QueuePresence(evt.ActiveEditorCount, null);
            return;
        }

        QueuePresence(evt.ActiveEditorCount, null, updateCaption: !evt.ForceReloadAllPeers);
        if (evt.ForceReloadAllPeers)
        {
            _desiredCaption = "updating";
            _reloadGate.PeerReloadRequired();
            return;
        }

        LastSeenSeq = Math.Max(LastSeenSeq, evt.CurrentSeq);
    }

    /// <summary>
    /// Busy during the pump backoff window. Otherwise the command-bar control with id 18 being
    /// disabled is read as the user being mid-cell-edit, as the deferral log lines say. A missing
    /// control means not busy, and a COM error means busy.
    /// </summary>
    private bool ExcelBusyWithUserEdit()
    {
        if (DateTimeOffset.UtcNow < _pumpBackoffUntil)
        {
            return true;
        }

        try
        {
            var control = _app.CommandBars.FindControl(Missing.Value, 18);
            if (control is null)
            {
                return false;
            }

            return !control.Enabled;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Captures the active sheet index, the selection address, and scroll and zoom from the first
    /// window only. Any COM failure returns null, and RestoreViewport then does nothing.
    /// </summary>
    private ViewportState? CaptureViewport()
    {
        try
        {
            if (_workbook is null)
            {
                return null;
            }

            var sheetIndex = 1;
            if (_workbook.ActiveSheet is Excel.Worksheet active)
            {
                sheetIndex = Math.Max(1, SheetIndexOf(active));
            }

            string? selection = null;
            var scrollRow = 1;
            var scrollColumn = 1;
            object? zoom = null;
            if (_workbook.Windows.Count > 0)
            {
                var window = _workbook.Windows[1];
                scrollRow = window.ScrollRow;
                scrollColumn = window.ScrollColumn;
                zoom = window.Zoom;
                var selected = window.RangeSelection;
                if (selected is not null)
                {
                    selection = selected.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                }
            }

            return new ViewportState(sheetIndex, selection, scrollRow, scrollColumn, zoom);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Each part is restored in its own try, so a bad selection address does not stop the scroll or
    /// zoom from being restored. The sheet is chosen by saved index and activated through the
    /// _Worksheet interface.
    /// </summary>
    private void RestoreViewport(ViewportState? vp)
    {
        if (vp is null || _workbook is null)
        {
            return;
        }

        try
        {
            var sheet = FindSheet(vp.SheetIndex);
            if (sheet is not null)
            {
                ((Excel._Worksheet)sheet).Activate();
            }

            if (!string.IsNullOrEmpty(vp.SelectionAddress))
            {
                if (_workbook.ActiveSheet is Excel.Worksheet active)
                {
                    try
                    {
                        active.get_Range(vp.SelectionAddress).Select();
                    }
                    catch
                    {
                    }
                }
            }

            if (_workbook.Windows.Count > 0)
            {
                var window = _workbook.Windows[1];
                if (vp.ScrollRow > 0)
                {
                    try
                    {
                        window.ScrollRow = vp.ScrollRow;
                    }
                    catch
                    {
                    }
                }

                if (vp.ScrollColumn > 0)
                {
                    try
                    {
                        window.ScrollColumn = vp.ScrollColumn;
                    }
                    catch
                    {
                    }
                }

                if (vp.Zoom is not null)
                {
                    try
                    {
                        window.Zoom = vp.Zoom;
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Unless forced, it waits for the gate, the user to finish editing, and pending submits to
    /// flush. It pulls every journal op, and skips the swap when the local file already matches the
    /// base hash. Otherwise it saves unsynced work to Recovery and closes and recopies the
    /// workbook. It then resets all state, requeues the ops and restores the view. A failure is
    /// logged, and a later due tick retries.
    /// </summary>
    private void ReloadWhenIdleSync(bool forceImmediate)
    {
        if (!forceImmediate && !_reloadGate.IsReloadDue())
        {
            SetCaption(SharedCaption());
            return;
        }

        if (!forceImmediate && ExcelBusyWithUserEdit())
        {
            if (DateTimeOffset.UtcNow - _lastReloadDeferredLog > TimeSpan.FromSeconds(5))
            {
                _lastReloadDeferredLog = DateTimeOffset.UtcNow;
                AddInLog.Info("gated reload: deferred - user is mid-cell-edit");
            }

            return;
        }

        // Pending submits are sent first so local edits reach the server before the swap. If any
        // remain, the reload waits for a later tick.
        if (!forceImmediate && HasPendingSubmits() && _connection is { IsConnected: true })
        {
            DrainPendingSubmits();
            if (HasPendingSubmits())
            {
                return;
            }
        }

        AddInLog.Info("gated reload: pulling fresh ops before swap");
        // From seq 0 with the compacted gap allowed, so the result holds every op the journal
        // still has, plus the current base hash, layout and base seq.
        var fresh = CatchUpAllSync(0, allowCompactedGap: true);
        var ops = fresh.Ops;
        var baseSha = fresh.BaseFileSha256;
        var layoutVersion = fresh.CurrentLayoutVersion;
        var baseSeq = fresh.BaseSnapshotSeq;

        // Fast path: no taint or gap, applied at or past the base, and the local file on disk
        // hashing equal to the server base. Only ops past LastAppliedSeq are queued and no swap
        // happens. A hashing error falls through to the full swap.
        if (!_sessionTainted && !_inFlight.HasUnresolvedSkippedGap && _inFlight.LastAppliedSeq >= baseSeq && !string.IsNullOrEmpty(baseSha))
        {
            try
            {
                if (string.Equals(ComputeSha256Streaming(LocalPath), baseSha, StringComparison.OrdinalIgnoreCase))
                {
                    AddInLog.Info("gated reload: base already current - skipping swap");
                    CurrentLayoutVersion = layoutVersion;
                    _baseSnapshotSeq = baseSeq;
                    foreach (var op in ops)
                    {
                        if (op.Seq > _inFlight.LastAppliedSeq)
                        {
                            EnqueuePeerApply(op);
                        }
                    }

                    _reloadGate.OnPeerReloadCompleted();
                    SetCaption(SharedCaption());
                    return;
                }
            }
            catch
            {
            }
        }

        // Unsynced local work is saved to Recovery first. If only the older last-save fallback
        // could be made (not fresh), an unforced reload waits rather than lose work, while a
        // forced one goes on.
        if (_workbook is not null
            && (Path3Dirty || _hasUntrackedDirty || HasPendingSubmits() || (!_workbook.Saved && !_dirtyFromTrackedOpsOnly)))
        {
            TrySaveEmergencyRecoveryCopy(out var recoveryPath, out var isFresh);
            if (!isFresh && !forceImmediate)
            {
                AddInLog.Error("gated reload: deferred - could not capture fresh Recovery snapshot of unsaved local work");
                return;
            }

            if (recoveryPath is not null)
            {
                AddInLog.Info($"gated reload: preserved unsaved local changes to {recoveryPath} (fresh={isFresh})");
            }
        }

        var viewport = CaptureViewport();
        ApplyPresenceOnMainThread();
        // The presence pane is detached before the workbook it belongs to is closed, and
        // reattached by the forced presence refresh in finally.
        _presencePane.Detach();
        SuppressCloseHandling = true;
        try
        {
            try
            {
                _app.ScreenUpdating = false;
            }
            catch
            {
            }

            try
            {
                _workbook?.Close(false);
            }
            catch (Exception ex) when (IsExcelTransientBusy(ex))
            {
                // On a busy rejection the swap stops here. The gate is still due, so the next tick
                // retries, and finally restores screen updating.
                AddInLog.Info("gated reload: close rejected (busy) - retrying next tick");
                return;
            }
            catch
            {
            }

            // The old workbook is gone: if the copy or reopen below fails, the next tick retries
            // the swap instead of touching the closed workbook.
            _workbook = null;
            // An empty server hash is passed as null, so CopyLatestBase checks the copy against
            // the share file instead.
            CopyLatestBase(string.IsNullOrEmpty(baseSha) ? null : baseSha);
            _loadedBaseSha256 = baseSha;
            _workbook = _app.Workbooks.Open(LocalPath);
            RemoveFromRecentFiles(LocalPath);
            SnapshotSheetOrder();

            // Queued submits and peer ops are dropped. The fresh base plus the catch-up ops
            // replace them, and unsent local edits survive only in the Recovery copy.
            lock (_gate)
            {
                _pendingSubmits.Clear();
            }

            lock (_applyGate)
            {
                _pendingApplies.Clear();
            }

            // All sequence state is re-based on the fresh file: the tracker is reset to the base
            // seq, failure counts and taint are cleared, and every dirty flag and the marker are
            // reset.
            CurrentLayoutVersion = layoutVersion;
            _baseSnapshotSeq = baseSeq;
            Interlocked.Exchange(ref _serverBaseSnapshotSeq, baseSeq);
            _inFlight.Reset(baseSeq);
            _applyFailures.Clear();
            _sessionTainted = false;
            Path3Dirty = false;
            _dirtyFromTrackedOpsOnly = false;
            _hasUntrackedDirty = false;
            ClearConflictScope();
            SetSessionDirtyMarker(false);

            // Every op from the catch-up is queued for the pump to apply over the fresh base on
            // later ticks.
            foreach (var op in ops)
            {
                EnqueuePeerApply(op);
            }

            RestoreViewport(viewport);
            _reloadGate.OnPeerReloadCompleted();
            SetCaption(SharedCaption());
            AddInLog.Info("gated reload: complete");
        }
        catch (Exception ex)
        {
            AddInLog.Error("gated reload failed, will retry: " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            SuppressCloseHandling = false;
            try
            {
                _app.ScreenUpdating = true;
            }
            catch
            {
            }

            // The pane is refreshed with force, even when no new presence arrived, so it attaches
            // to the newly opened workbook.
            ApplyPresenceOnMainThread(force: true);
        }
    }

    /// <summary>
    /// Checkpoints untracked work once it has lasted 2.5 s without a break, with at least 10 s
    /// between checkpoints. Being disconnected, clean, or having ops in flight or queued resets the
    /// 2.5 s timer. For example, dirty seen at t: ticks before t+2.5 s wait, and the first tick
    /// after it commits if the last checkpoint is 10 s old.
    /// </summary>
    private void PollAutoCheckpoint()
    {
        try
        {
            if (_workbook is null || _connection is not { IsConnected: true })
            {
                _untrackedDirtySince = null;
                return;
            }

            var untrackedDirty = (!_workbook.Saved && !_dirtyFromTrackedOpsOnly) || Path3Dirty || _hasUntrackedDirty;
            if (!untrackedDirty || _inFlight.HasInFlight || HasPendingSubmits())
            {
                _untrackedDirtySince = null;
                return;
            }

            if (ExcelBusyWithUserEdit())
            {
                if (DateTimeOffset.UtcNow - _lastCheckpointDeferredLog > TimeSpan.FromSeconds(5))
                {
                    _lastCheckpointDeferredLog = DateTimeOffset.UtcNow;
                    AddInLog.Info("auto-checkpoint: deferred - user is mid-cell-edit");
                }

                return;
            }

            // Marks the state as untracked, so the workbook keeps counting as untracked even if
            // other flags change before the checkpoint runs.
            _hasUntrackedDirty = true;
            var now = DateTimeOffset.UtcNow;
            _untrackedDirtySince ??= now;
            if ((now - _untrackedDirtySince.Value).TotalMilliseconds < 2500)
            {
                return;
            }

            if ((now - _lastAutoCheckpoint).TotalSeconds < 10)
            {
                return;
            }

            _untrackedDirtySince = null;
            _lastAutoCheckpoint = now;
            Path3Dirty = true;
            AddInLog.Info("auto-checkpoint: untracked dirty state -> checkpoint commit");
            CommitSync(true, _hasPendingConflictScope ? _pendingConflictSheetIndex : null, null);
            AddInLog.Info("auto-checkpoint: commit finished");
        }
        catch (Exception ex)
        {
            AddInLog.Error("auto-checkpoint failed: " + ex.GetType().Name + ": " + ex.Message);
            _untrackedDirtySince = null;
        }
    }

    /// <summary>
    /// Saves the live workbook to Recovery\&lt;name&gt;_&lt;yyyyMMdd_HHmmss_fff&gt;.xlsx and
    /// reports fresh = true. If that fails, it copies last-save.xlsx with a _lastsave suffix and
    /// reports fresh = false. It returns false when neither works. The millisecond stamp keeps
    /// repeated saves in one second apart.
    /// </summary>
    public bool TrySaveEmergencyRecoveryCopy(out string? recoveryPath, out bool isFreshCurrentWorkbook)
    {
        recoveryPath = null;
        isFreshCurrentWorkbook = false;
        try
        {
            var recoveryDir = Path.Combine(_sessionsRoot, "Recovery");
            Directory.CreateDirectory(recoveryDir);
            var baseName = Path.GetFileNameWithoutExtension(_netPath);
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            var freshPath = Path.Combine(recoveryDir, baseName + "_" + stamp + ".xlsx");
            try
            {
                _workbook?.SaveCopyAs(freshPath);
                if (File.Exists(freshPath))
                {
                    recoveryPath = freshPath;
                    isFreshCurrentWorkbook = true;
                    return true;
                }
            }
            catch
            {
            }

            var lastSavePath = Path.Combine(_sessionDir, "last-save.xlsx");
            if (File.Exists(lastSavePath))
            {
                var fallbackPath = Path.Combine(recoveryDir, baseName + "_" + stamp + "_lastsave.xlsx");
                File.Copy(lastSavePath, fallbackPath, overwrite: true);
                recoveryPath = fallbackPath;
                isFreshCurrentWorkbook = false;
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Ignores whether the copy is fresh and returns only its path, which is null when nothing was
    /// saved.
    /// </summary>
    public string? SaveEmergencyRecoveryCopy()
    {
        TrySaveEmergencyRecoveryCopy(out var recoveryPath, out _);
        return recoveryPath;
    }

    /// <summary>
    /// Saves a Recovery copy, shows a modal message that blocks until dismissed and names the saved
    /// path, then forces a reload. Fresh and fallback copies get different wording.
    /// </summary>
    private void RecoverAndReloadSync(string reason)
    {
        TrySaveEmergencyRecoveryCopy(out var recoveryPath, out var isFresh);
        string detail;
        if (recoveryPath is not null)
        {
            detail = isFresh
                ? "\n\nA copy of your sheet before refreshing was saved to:\n" + recoveryPath
                : "\n\nAn earlier safety snapshot from this session is saved at:\n" + recoveryPath;
        }
        else
        {
            detail = "";
        }

        System.Windows.Forms.MessageBox.Show(
            "ZallaVan\n\n" + reason + detail,
            "ZallaVan",
            System.Windows.Forms.MessageBoxButtons.OK,
            System.Windows.Forms.MessageBoxIcon.Information);
        ReloadWhenIdleSync(forceImmediate: true);
    }

    /// <summary>
    /// Walks from the end because Delete shifts the indexes of later entries. Paths are compared
    /// ignoring case, and COM errors are ignored.
    /// </summary>
    private void RemoveFromRecentFiles(string localPath)
    {
        try
        {
            var recent = _app.RecentFiles;
            for (var i = recent.Count; i >= 1; i--)
            {
                var file = recent[i];
                if (string.Equals(file.Path, localPath, StringComparison.OrdinalIgnoreCase))
                {
                    file.Delete();
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Safe from any thread. The count is clamped to at least 1 (0 becomes 1) and merged into any
    /// presence not yet shown. A "shared (n)" caption is requested unless the caller asks
    /// otherwise.
    /// </summary>
    private void QueuePresence(int activeEditorCount, IReadOnlyList<ActiveEditor>? activeEditors, bool updateCaption = true)
    {
        var count = Math.Max(1, activeEditorCount);
        lock (_presenceGate)
        {
            _activeEditorCount = count;
            _pendingPresence = PresenceState.Coalesce(_pendingPresence, count, activeEditors);
        }

        if (updateCaption)
        {
            _desiredCaption = $"shared ({count})";
        }
    }

    /// <summary>
    /// Takes and clears the pending snapshot under the lock, then applies it outside the lock. With
    /// force, the pane is refreshed even when nothing new arrived.
    /// </summary>
    private void ApplyPresenceOnMainThread(bool force = false)
    {
        PendingPresenceSnapshot? pending;
        lock (_presenceGate)
        {
            pending = _pendingPresence;
            if (!force && pending is null)
            {
                return;
            }

            _pendingPresence = null;
        }

        if (pending is not null)
        {
            _presenceState.Apply(pending.ActiveEditorCount, pending.ActiveEditors);
        }

        if (_workbook is not null)
        {
            _presencePane.Update(_workbook, _presenceState.Peers, _presenceState.ShouldShow);
        }
    }

    private string SharedCaption() => $"shared ({Math.Max(1, _activeEditorCount)})";

    private void SetCaption(string suffix)
    {
        CaptionSuffix = suffix;
        RefreshCaption();
    }

    /// <summary>
    /// Writes "&lt;shared file name&gt; - &lt;suffix&gt;" only when it differs from the current
    /// caption. Saved is then restored if it was true, so the caption change is not taken for a
    /// user edit by the dirty checks that read Saved.
    /// </summary>
    public void RefreshCaption()
    {
        try
        {
            if (_workbook is not null && _workbook.Windows.Count > 0)
            {
                var caption = Path.GetFileName(_netPath) + " - " + CaptionSuffix;
                var window = _workbook.Windows[1];
                object? currentCaption = window.Caption;
                if (!string.Equals(currentCaption?.ToString(), caption, StringComparison.Ordinal))
                {
                    var wasSaved = _workbook.Saved;
                    window.Caption = caption;
                    if (wasSaved)
                    {
                        _workbook.Saved = true;
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A flush is needed when the workbook is unsaved or untracked, or when submits are queued or
    /// applied ops are past the base. It commits with the given timeout, and a checkpoint is chosen
    /// when a pure-cell commit is not allowed. On failure it saves a Recovery copy and leaves the
    /// dirty marker set. It returns true on success or when nothing needs flushing.
    /// </summary>
    internal bool TryFlushBeforeLeaveSync(TimeSpan flushTimeout, out string? recoveryPath, out bool isFreshRecovery)
    {
        recoveryPath = null;
        isFreshRecovery = false;
        var needsFlush = _workbook is not null
            && (!_workbook.Saved
                || Path3Dirty
                || _hasUntrackedDirty
                || HasPendingSubmits()
                || _inFlight.LastAppliedSeq > _baseSnapshotSeq);
        if (!needsFlush)
        {
            SetSessionDirtyMarker(false);
            return true;
        }

        try
        {
            var workbookDirty = _workbook?.Saved == false && !_dirtyFromTrackedOpsOnly;
            var pureCellAllowed = CommitFlags.IsPureCellCommitAllowed(Path3Dirty || _hasUntrackedDirty, workbookDirty);
            CommitSync(!pureCellAllowed, _hasPendingConflictScope ? _pendingConflictSheetIndex : null, flushTimeout);
            SetSessionDirtyMarker(false);
            return true;
        }
        catch (Exception ex)
        {
            AddInLog.Error("close flush failed: " + ex.GetType().Name + ": " + ex.Message);
            TrySaveEmergencyRecoveryCopy(out recoveryPath, out isFreshRecovery);
            SetSessionDirtyMarker(true);
            return false;
        }
    }

    /// <summary>
    /// Flushes with a 15 s default timeout, sends LeaveRoom only when connected and joined, and
    /// always disposes the connection. The timer, pane and lock stay until Dispose.
    /// </summary>
    public void LeaveSync(bool flushIfDirty = true, TimeSpan? flushTimeout = null)
    {
        try
        {
            if (flushIfDirty)
            {
                TryFlushBeforeLeaveSync(flushTimeout ?? TimeSpan.FromSeconds(15), out _, out _);
            }
            else
            {
                SetSessionDirtyMarker(false);
            }

            if (_connection is { IsConnected: true } && !string.IsNullOrEmpty(RoomKey))
            {
                _connection.SendFrame(ProtocolEnvelope.Create("LeaveRoom", new LeaveRoomRequest(RoomKey, _clientInstanceId)));
            }
        }
        catch (Exception ex)
        {
            AddInLog.Error("leave failed: " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            _connection?.Dispose();
        }
    }

    public Task LeaveAsync()
    {
        LeaveSync();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs once, guarded by Interlocked.Exchange. It stops the timer first so no tick runs during
    /// teardown, then disposes the pane, connection, submit semaphore and session lock. It neither
    /// closes the workbook nor sends LeaveRoom.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            _applyTimer?.Stop();
        }
        catch
        {
        }

        try
        {
            _applyTimer?.Dispose();
        }
        catch
        {
        }

        try
        {
            _presencePane.Dispose();
        }
        catch
        {
        }

        _connection?.Dispose();
        _oneOpInFlight.Dispose();
        try
        {
            _sessionLock?.Dispose();
        }
        catch
        {
        }

        _sessionLock = null;
    }
}
