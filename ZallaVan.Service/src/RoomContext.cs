/*
 * Keeps one room's resident state and runs all work on it through one background actor thread that
 * drains a bounded queue. Client requests enter through DispatchAsync and are answered through a
 * TaskCompletionSource and an optional direct send. Internal steps such as pin, evict and timeout
 * checks enter through OnActor, which blocks its caller until the step has run. When a request
 * yields a swap job, the committer's reply is parked in PendingCommitReplies and the job runs on
 * the thread pool via DiskSwapWorker. HostSwapCallbacks marshals the job's outcome back onto the
 * actor thread, which then releases the parked replies, held rejections and broadcasts. Dispose
 * cancels any running swap, stops the actor and cancels whatever replies are still waiting.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using ZallaVan.Protocol;

namespace ZallaVan.Service;

/// <summary>
/// A room's resident state: actor thread, journal, canonical store, and — while a binding (lock
/// or active editor) exists — the pinned lock plus open clients.
/// </summary>
public sealed class RoomContext : IDisposable
{
    /// <summary>
    /// Add blocks once 8192 items are queued; DispatchAsync passes its token so a blocked producer
    /// can be cancelled, but OnActor passes none.
    /// </summary>
    private readonly BlockingCollection<ActorWork> _work = new(boundedCapacity: 8192);
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Thread _actorThread;
    /// <summary>
    /// Keyed by client instance id, so a reconnect with the same id overwrites the old send
    /// delegate; every access locks the dictionary itself.
    /// </summary>
    private readonly Dictionary<string, Action<ProtocolEnvelope>> _clients = new();
    private readonly RoomMessageHandler _systemHandler;
    private readonly RoomHost _host;
    /// <summary>
    /// Both swap fields are written by ProcessRequest when a job starts and read by
    /// CheckSwapTimeout and Dispose, always under _swapCtsGate.
    /// </summary>
    private CancellationTokenSource? _activeSwapCts;
    private Task? _activeSwapTask;
    /// <summary>
    /// Only touched inside an actor action, so the original file is captured at most once per
    /// context.
    /// </summary>
    private bool _originalCaptured;

    /// <summary>
    /// Keyed by commit id; each list is locked on itself when appended to or drained, and TryRemove
    /// ensures only one path answers a given commit.
    /// </summary>
    internal readonly ConcurrentDictionary<string, List<(string ClientInstanceId, string CorrelationId, Action<ProtocolEnvelope>? DirectSend,
        TaskCompletionSource<ProtocolEnvelope> Source)>> PendingCommitReplies = new();
    /// <summary>
    /// Handed to every swap job as its ReplaceGate; an empty lock on it elsewhere waits until any
    /// holder has let go.
    /// </summary>
    private readonly object _replaceGate = new();
    private readonly object _swapCtsGate = new();

    internal RoomContext(RoomHost host, RoomActor actor, RoomJournal journal, WindowsFileStore store,
        LockManager locks, DiskSwapWorker worker)
    {
        _host = host;
        Actor = actor;
        Journal = journal;
        Store = store;
        Locks = locks;
        Worker = worker;
        // Swap completion, abort and timeout results are produced through this handler under the
        // SYSTEM identity rather than a requesting client's.
        _systemHandler = new RoomMessageHandler(actor, "SYSTEM", "SYSTEM", "ZallaVan Service");
        // RoomKey must have at least 12 characters, since the range slice throws on anything
        // shorter.
        _actorThread = new Thread(ActorLoop) { IsBackground = true, Name = "zallavan-actor-" + actor.RoomKey[..12] };
        // Suppressing flow keeps the long-lived thread from inheriting the constructing caller's
        // ExecutionContext and its async-local values.
        using (System.Threading.ExecutionContext.SuppressFlow()) { _actorThread.Start(); }
    }

    public RoomActor Actor { get; }
    public RoomJournal Journal { get; }
    public WindowsFileStore Store { get; }
    public LockManager Locks { get; }
    public DiskSwapWorker Worker { get; }
    public string RoomKey => Actor.RoomKey;
    public string CanonicalPath => Store.CanonicalPath;

    public bool HasConnectedClients
    {
        get { lock (_clients) { return _clients.Count > 0; } }
    }

    internal void AddClient(string clientInstanceId, Action<ProtocolEnvelope> send)
    {
        lock (_clients) { _clients[clientInstanceId] = send; }
    }

    /// <summary>
    /// Removes the client registration for this instance; the sweep thread uses the expected
    /// send delegate so it cannot remove a fresh reconnect that replaced the stale client.
    /// </summary>
    internal bool RemoveClient(string clientInstanceId, Action<ProtocolEnvelope>? expectedSend = null)
    {
        lock (_clients)
        {
            // With no expected delegate, removal is unconditional; an absent id makes Remove
            // return false.
            if (expectedSend != null && _clients.TryGetValue(clientInstanceId, out var current)
                && !ReferenceEquals(current, expectedSend))
                return false;
            return _clients.Remove(clientInstanceId);
        }
    }

    /// <summary>Routes one client request to the actor thread and awaits its reply.</summary>
    public Task<ProtocolEnvelope> DispatchAsync(ProtocolEnvelope envelope, AuthorIdentity author, string clientInstanceId,
        CancellationToken ct, Action<ProtocolEnvelope>? directReplySend = null)
    {
        // Asynchronous continuations keep awaiting callers from running inline on the actor thread
        // when it completes the source.
        var source = new TaskCompletionSource<ProtocolEnvelope>(TaskCreationOptions.RunContinuationsAsynchronously);
        // After Dispose has called CompleteAdding, this Add throws instead of queuing.
        _work.Add(new ActorWork.Request(envelope, author, clientInstanceId, source, directReplySend), ct);
        return source.Task;
    }

    /// <summary>Runs a desired-resident action on the actor thread (pin/evict) and waits for it.</summary>
    internal void OnActor(string label, Action body, TimeSpan? timeout = null)
    {
        // The caller must not be the actor thread itself, because the queued body could not run
        // until it returned, so the wait would end only by timeout.
        var done = new ManualResetEventSlim(false);
        ExceptionDispatchInfo? captured = null;
        // The body rethrows after capturing, so ActorLoop still logs the failure while the waiting
        // caller gets the same exception.
        _work.Add(new ActorWork.Action(label, () =>
        {
            try { body(); }
            catch (Exception e) { captured = ExceptionDispatchInfo.Capture(e); throw; }
            finally { done.Set(); }
        }));
        // On timeout the body may still run later; done is only signalled, never awaited again.
        if (!done.Wait(timeout ?? TimeSpan.FromSeconds(20)))
            throw new TimeoutException($"Actor action '{label}' timed out.");
        done.Dispose();
        // Rethrows on the caller's thread with the body's original stack trace.
        captured?.Throw();
    }

    private void ActorLoop()
    {
        try
        {
            // The loop ends when _shutdown is cancelled, which surfaces as the
            // OperationCanceledException caught below.
            foreach (var item in _work.GetConsumingEnumerable(_shutdown.Token))
            {
                // Catching per item keeps one failing request or action from stopping the room's
                // actor.
                try
                {
                    switch (item)
                    {
                        case ActorWork.Request req:
                            ProcessRequest(req);
                            break;
                        case ActorWork.Action act:
                            act.Body();
                            break;
                    }
                }
                catch (Exception ex)
                {
                    _host.Logger.Error(-1, $"actor {RoomKey[..12]}: {item.GetType().Name} failed: {ex.Message}");
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private void ProcessRequest(ActorWork.Request request)
    {
        // A fresh handler per request carries the requester's instance id, SID and display name.
        var handler = new RoomMessageHandler(Actor, request.ClientInstanceId, request.Author.Sid, request.Author.DisplayName);
        try
        {
            var result = handler.Handle(request.Envelope);

            // Seat bookkeeping is skipped entirely when no license manager is configured.
            if (request.Envelope.Method == "ClientReady")
                _host.Licenses?.AcquireSeat(RoomKey, request.ClientInstanceId);
            else if (request.Envelope.Method == "LeaveRoom")
            {
                // Explicit detach: release the seat before the actor can evict the room,
                // and unregister this client so a fast rejoin is not double-counted.
                _host.Licenses?.ReleaseSeat(RoomKey, request.ClientInstanceId);
                RemoveClient(request.ClientInstanceId);
            }

            // Attach the expiry notice (when inside the warning window) to the room join response.
            if (result.Reply is { Method: "JoinRoom" } join && _host.Licenses != null)
            {
                // If the payload cannot be read or there is no notice, the join reply goes out
                // unchanged.
                var response = join.ReadPayload<JoinRoomResponse>();
                if (response != null)
                {
                    var notice = _host.Licenses.GetNotice();
                    if (notice != null)
                    {
                        var wire = new LicenseNotice(notice.State, notice.DaysRemaining, notice.ExpiresUtc, notice.Message);
                        result = result with
                        {
                            Reply = ProtocolEnvelope.Create("JoinRoom", response with { LicenseNotice = wire })
                                       with { CorrelationId = result.Reply.CorrelationId }
                        };
                    }
                }
            }

            // Every reply is stamped with the request's correlation id so the client can match it
            // to its call.
            if (result.Reply != null)
                result = result with
                {
                    Reply = result.Reply with { CorrelationId = request.Envelope.CorrelationId }
                };

            // Registration happens before the swap task starts, so a completion callback can
            // always find the committer's entry.
            if (result.SwapJob != null)
            {
                var commit = request.Envelope.ReadPayload<CommitReadyRequest>();
                if (commit != null)
                {
                    // Register the committer's reply under its own commit id.
                    var replies = PendingCommitReplies.GetOrAdd(commit.CommitId, _ => new());
                    // Several requests may share one commit id; each later receives the same
                    // response under its own correlation id.
                    lock (replies) replies.Add((request.ClientInstanceId, request.Envelope.CorrelationId,
                        request.DirectReplySend, request.ReplySource));
                }
            }

            // The requester receives broadcasts only for ClientReady; for every other method it is
            // skipped.
            Deliver(request.ClientInstanceId, request.DirectReplySend, request.ReplySource, result,
                includeRequesterInBroadcasts: request.Envelope.Method == "ClientReady");

            if (result.SwapJob is { } job)
            {
                // Linking to _shutdown means Dispose's cancellation also reaches the running job.
                var cts = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
                var fencedJob = job with { Cancellation = cts.Token, ReplaceGate = _replaceGate };
                var swapTask = Task.Run(() => Worker.Run(fencedJob, new HostSwapCallbacks(this)));
                lock (_swapCtsGate)
                {
                    // The previous job's source is disposed when replaced; its task is not awaited
                    // here.
                    try { _activeSwapCts?.Dispose(); } catch { }
                    _activeSwapCts = cts;
                    _activeSwapTask = swapTask;
                }
            }

            // Eviction is requested only after replies and broadcasts have been delivered.
            if (result.RoomEvicted)
                _host.RequestEviction(this);
        }
        catch (Exception ex)
        {
            // Any failure becomes an AccessDenied error carrying the request's correlation id; the
            // exception detail goes only to the trace.
            var error = ProtocolEnvelope.CreateError(request.Envelope.Method,
                new ProtocolError("AccessDenied", "request refused", false)) with
            { CorrelationId = request.Envelope.CorrelationId };
            request.DirectReplySend?.Invoke(error);
            // TrySetResult leaves an already completed source untouched.
            request.ReplySource.TrySetResult(error);
            PipeServer.Trace($"actor {RoomKey[..12]}: {request.Envelope.Method} FAILED: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void Deliver(string requesterId, Action<ProtocolEnvelope>? directReplySend,
        TaskCompletionSource<ProtocolEnvelope> replySource, DispatchResult result,
        bool includeRequesterInBroadcasts = false)
    {
        // Replies to a swap-bearing request are published through the swap result path once the commit resolves.
        if (result.SwapJob == null)
        {
            if (result.Reply != null)
                directReplySend?.Invoke(result.Reply);
            // With no reply, the caller's task completes with null.
            replySource.TrySetResult(result.Reply);
        }
        foreach (var broadcast in result.Broadcasts)
        {
            // Sends run while holding the client lock, so a slow send delays concurrent AddClient
            // and RemoveClient calls.
            lock (_clients)
                foreach (var (clientId, send) in _clients)
                    if (includeRequesterInBroadcasts || clientId != requesterId)
                        send(broadcast);
        }
    }

    /// <summary>
    /// Runs on the actor thread via the swap callbacks: drains the held close gate and publishes
    /// HeldRejections before CommitCompleted.
    /// </summary>
    internal void CompleteSwapOnActor(string commitId)
    {
        // Callbacks for a commit the actor is no longer swapping are ignored, so duplicate or late
        // notifications do nothing.
        if (!Actor.IsSwappingCommit(commitId))
            return;
        var result = _systemHandler.CompleteSwap(commitId);
        DeliverSwapResult(result, commitId);
        _host.Logger.Info((int)EventId.SwapCompleted, $"room {RoomKey[..12]}: swap {commitId} completed in actor cycle; layout v{Actor.CurrentLayoutVersion}.");
    }

    /// <summary>
    /// Runs on the actor thread via the swap callbacks: sends the committer's rejection, then the
    /// HeldRejections, then CommitCompleted.
    /// </summary>
    internal void AbortSwapOnActor(string commitId, SwapFailure failure)
    {
        if (!Actor.IsSwappingCommit(commitId))
            return;
        var result = _systemHandler.AbortSwap(commitId, failure);
        DeliverSwapResult(result, commitId);
        _host.Logger.Warning((int)EventId.SwapRolledBack, $"room {RoomKey[..12]}: swap {commitId} rolled back ({failure.Kind}: {failure.Detail}).");
    }

    private void DeliverSwapResult(SwapDispatchResult result, string commitId)
    {
        if (PendingCommitReplies.TryRemove(commitId, out var replies))
        {
            // When the handler gives no committer reply, a Rejected response with the current
            // layout version and sequence is sent instead.
            var committerReply = result.CommitterReply ?? ProtocolEnvelope.Create(
                "CommitReady",
                new CommitReadyResponse(RoomKey, commitId, CommitOutcome.Rejected,
                    Actor.CurrentLayoutVersion, Actor.CurrentSeq, "Swap aborted."));
            lock (replies)
                foreach (var reply in replies)
                {
                    var personalized = committerReply with { CorrelationId = reply.CorrelationId };
                    reply.DirectSend?.Invoke(personalized);
                    reply.Source.TrySetResult(personalized);
                }
        }
        foreach (var held in result.HeldRejections)
        {
            Action<ProtocolEnvelope>? send;
            // Held rejections go only to clients still registered; those that have left are
            // silently skipped.
            lock (_clients) _clients.TryGetValue(held.ClientInstanceId, out send);
            send?.Invoke(held.Envelope);
        }
        foreach (var broadcast in result.Broadcasts)
        {
            // For example, a CommitCompleted event whose AuthorClientId is c1 goes to every client
            // but c1, while other methods reach all clients.
            var excludedClientId = broadcast.Method switch
            {
                "SubmitCellOp" => broadcast.ReadPayload<CellEditOp>()?.AuthorClientId,
                "CommitCompleted" => broadcast.ReadPayload<CommitCompletedEvent>()?.AuthorClientId,
                _ => null
            };
            lock (_clients)
                foreach (var (clientId, send) in _clients)
                    if (excludedClientId == null || clientId != excludedClientId)
                        send(broadcast);
        }
        // Quarantine is only logged here; the replies and broadcasts above have already been sent.
        if (result.Quarantined)
            _host.Logger.Error((int)EventId.JournalQuarantined,
                $"room {RoomKey[..12]} quarantined: swap {commitId} unresolved (disk hash matches neither intent nor base).");
    }

    internal void HandleClientDisconnect(string clientInstanceId, Action<ProtocolEnvelope>? expectedSend = null)
    {
        // Returning early on a mismatched or absent registration makes the seat release and
        // ClientLeft happen once per registration.
        if (!RemoveClient(clientInstanceId, expectedSend)) return;
        _host.Licenses?.ReleaseSeat(RoomKey, clientInstanceId);
        OnActor("client-left", () =>
        {
            var result = Actor.ClientLeft(clientInstanceId);
            // The updated presence is sent to all remaining clients, since the leaver was already
            // removed.
            var broadcast = ProtocolEnvelope.Create("RoomPresence", result.Presence);
            lock (_clients)
                foreach (var (_, send) in _clients)
                    send(broadcast);
            if (result.RoomEvicted)
                _host.RequestEviction(this);
        });
    }

    /// <summary>
    /// Works in phases: probe on the actor, cancel the job's token off the actor, wait on the
    /// replace gate, then resolve the timeout on the actor.
    /// </summary>
    internal void CheckSwapTimeout()
    {
        var timedOut = false;
        // A failed or slow probe (over 5 seconds) abandons the check silently.
        try { OnActor("swap-timeout-probe", () => { timedOut = Actor.IsSwapTimedOut(); }, TimeSpan.FromSeconds(5)); }
        catch { return; }
        if (!timedOut) return;
        lock (_swapCtsGate)
        {
            try { _activeSwapCts?.Cancel(); } catch { }
        }
        // The empty lock waits until a swap job currently holding the gate has released it, before
        // the actor rolls state back.
        lock (_replaceGate) { }
        try
        {
            OnActor("swap-timeout", () =>
            {
                var result = Actor.CheckSwapTimeout();
                if (result != null)
                {
                    var dispatch = _systemHandler.ToDispatch(result);
                    // The commit id falls back from the result to its response and finally to an
                    // empty string, which only matches a reply list registered under that key.
                    DeliverSwapResult(dispatch, commitId: result.CommitId ?? result.Response?.CommitId ?? string.Empty);
                }
            });
        }
        catch { }
    }

    /// <summary>Pins the original file and installs/refreshes the lock on the actor thread.</summary>
    internal void EnsureLockActivated()
    {
        // Nothing is done while the pin is already open.
        OnActor("lock-activate", () =>
        {
            if (Locks.PinOpen) return;
            if (!_originalCaptured)
            {
                PipeServer.Trace("lock: capture original as " + System.Security.Principal.WindowsIdentity.GetCurrent().Name);
                Store.CaptureOriginal();
                _originalCaptured = true;
            }
            // The actor's stale flag is passed so the lock reflects whether the canonical file
            // lags behind.
            Locks.Activate(RoomKey, CanonicalPath, Actor.CanonicalFileStale);
            _host.Logger.Info((int)EventId.RoomActivated, $"room {RoomKey[..12]} lock activated on {CanonicalPath} (stale={Actor.CanonicalFileStale}).");
        });
    }

    public void Dispose()
    {
        // Taking the task and cancelling its source under the gate keeps ProcessRequest from
        // installing a new job mid-shutdown.
        Task? pendingSwap;
        lock (_swapCtsGate)
        {
            pendingSwap = _activeSwapTask;
            _activeSwapTask = null;
            try { _activeSwapCts?.Cancel(); } catch { }
            try { _activeSwapCts?.Dispose(); } catch { }
            _activeSwapCts = null;
        }
        _shutdown.Cancel();
        // Completing adding makes later DispatchAsync and OnActor calls throw, and lets the drain
        // below end when the queue is empty.
        _work.CompleteAdding();
        if (pendingSwap != null)
        {
            // Waits are bounded at 5 seconds each, so Dispose does not hang on a stuck swap or
            // actor.
            try { pendingSwap.Wait(TimeSpan.FromSeconds(5)); }
            catch { }
        }
        _actorThread.Join(TimeSpan.FromSeconds(5));
        // Requests still queued when the actor stopped are cancelled rather than left pending.
        foreach (var item in _work.GetConsumingEnumerable())
            if (item is ActorWork.Request queued)
                queued.ReplySource.TrySetCanceled();
        // Remaining committers are cancelled, since no swap callback will resolve them any more.
        foreach (var entry in PendingCommitReplies)
        {
            if (PendingCommitReplies.TryRemove(entry.Key, out var replies))
                lock (replies)
                    foreach (var reply in replies)
                        reply.Source.TrySetCanceled();
        }
        // Locks are disposed under the replace gate, so this never overlaps a job holding it.
        lock (_replaceGate) { Locks.Dispose(); }
    }
}

/// <summary>Bridges actor-thread swap transitions to the room's resident resources.</summary>
internal sealed class HostSwapCallbacks : ISwapCallbacks
{
    /// <summary>
    /// Each callback blocks the worker thread until the actor has run the step, up to OnActor's
    /// 20-second default. Both the completion and the failure callbacks return null, because their
    /// results are delivered to clients inside the actor step.
    /// </summary>
    readonly RoomContext room;
    public HostSwapCallbacks(RoomContext room) => this.room = room;

    public void OnSwapPrepared(string commitId) =>
        room.OnActor("swap-prepared", () => room.Actor.OnSwapPrepared(commitId));

    public SwapCompletion? OnSwapCompleted(string commitId)
    {
        room.OnActor("swap-completed", () => room.CompleteSwapOnActor(commitId));
        return null;
    }

    public SwapAbortResult? OnSwapFailed(string commitId, SwapFailure failure)
    {
        room.OnActor("swap-failed", () => room.AbortSwapOnActor(commitId, failure));
        return null;
    }
}
