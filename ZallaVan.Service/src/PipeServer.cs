using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using ZallaVan.Protocol;

namespace ZallaVan.Service;

/// <summary>
/// Named-pipe front end, design doc sections 3.2 and 8. One instance accepts one client at a time
/// (NamedPipeServerStream is single-client per instance); the accept loop immediately creates the
/// next instance so connections never queue behind each other. Each accepted connection gets a
/// persistent reader loop (frames to RoomHost) and a dedicated writer task draining a bounded
/// per-connection outbound queue (CommitReady and successful JoinRoom must not drop), plus
/// symmetric empty-frame heartbeats.
/// </summary>
public sealed class PipeServer
{
    /// <summary>
    /// Stress harness only: Authenticated Users get an explicit right set (including
    /// CreateNewInstance) instead of plain ReadWrite.
    /// </summary>
    private readonly bool _harnessAcl;

    public const string PipeName = "ZallaVan";

    private readonly RoomHost _host;
    private readonly ServiceConfig _config;
    private readonly IEventLogger _log;

    private CancellationTokenSource _shutdown;

    /// <summary>Join burst backstop per authenticated identity (section 12 DoS surface).</summary>
    private readonly ConcurrentDictionary<string, List<long>> _joinTicks = new();

    public PipeServer(RoomHost host, ServiceConfig config, IEventLogger log, bool harnessAcl = false)
    {
        _host = host;
        _config = config;
        _log = log;
        _harnessAcl = harnessAcl;
    }

    public void Start()
    {
        _shutdown = new CancellationTokenSource();
        var token = _shutdown.Token;
        _ = Task.Run(() => AcceptLoop(token), token);
    }

    public void Stop() => _shutdown?.Cancel();

    private NamedPipeServerStream CreateServerStream()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.CreateNewInstance
                | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes
                | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes
                | PipeAccessRights.ReadPermissions,
            AccessControlType.Allow));
        if (_harnessAcl)
        {
            security.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.CreateNewInstance
                    | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes
                    | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes
                    | PipeAccessRights.ReadPermissions,
                AccessControlType.Allow));
        }
        else
        {
            security.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                PipeAccessRights.ReadWrite,
                AccessControlType.Allow));
        }

        return NamedPipeServerStreamAcl.Create(
            PipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 0,
            outBufferSize: 0,
            pipeSecurity: security);
    }

    private async Task AcceptLoop(CancellationToken ct)
    {
        Trace("accept: loop starting");
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                pipe = CreateServerStream();
                Trace("accept: instance created, waiting");
            }
            catch (Exception ex)
            {
                // Back off and retry when a new pipe instance cannot be created.
                Trace($"accept: CreateServerStream failed: {ex.GetType().Name} {ex.Message}");
                await Task.Delay(1000, ct);
                continue;
            }

            try
            {
                await pipe.WaitForConnectionAsync(ct);
                Trace("accept: client connected");
            }
            catch (OperationCanceledException)
            {
                pipe.Dispose();
                break;
            }
            catch (Exception ex)
            {
                Trace($"accept: WaitForConnection failed: {ex.GetType().Name} {ex.Message}");
                pipe.Dispose();
                continue;
            }

            // Each connection owns its pipe. The accept loop immediately waits on a fresh instance.
            var served = pipe;
            _ = Task.Run(async () =>
            {
                try
                {
                    await ServeClientAsync(served, ct);
                }
                catch (Exception ex)
                {
                    Trace($"serve: escaped {ex.GetType().Name}: {ex.Message}");
                }
            }, ct);
            pipe = null;
        }
    }

    /// <summary>
    /// Debug tracing for the acceptance harness (design doc section 11.1). Off by default;
    /// ZALLAVAN_PIPE_TRACE=1 appends to %TEMP%\zallavan-pipe-trace.log.
    /// </summary>
    private static readonly bool TraceEnabled =
        string.Equals(Environment.GetEnvironmentVariable("ZALLAVAN_PIPE_TRACE"), "1", StringComparison.Ordinal);

    private static readonly object TraceGate = new();

    internal static void Trace(string message)
    {
        if (!TraceEnabled)
        {
            return;
        }

        try
        {
            string line = $"{DateTimeOffset.UtcNow:HH:mm:ss.fff} {message}{Environment.NewLine}";
            lock (TraceGate)
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "zallavan-pipe-trace.log"), line);
            }
        }
        catch
        {
            // Tracing must never affect the pipe itself.
        }
    }

    private async Task ServeClientAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        AuthorIdentity author = null;
        ClientConnection connection = null;
        var connCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        try
        {
            // Identity comes from the client's impersonated token, after the first non-heartbeat
            // frame arrives inside a bounded pre-Hello window.
            Frame first;
            using (var preHello = CancellationTokenSource.CreateLinkedTokenSource(connCts.Token))
            {
                // The pre-Hello window caps the whole handshake, not each read: a client that
                // sends only heartbeats or nothing is cut off 15 seconds after connecting, before
                // any identity is taken.
                preHello.CancelAfter(TimeSpan.FromSeconds(15));
                int heartbeats = 0;
                while (true)
                {
                    first = await ZallaVan.Protocol.FrameReader.ReadFrameAsync(pipe, preHello.Token);
                    if (first.Type != FrameType.Heartbeat)
                    {
                        break;
                    }

                    // At most four heartbeats may precede the first real frame; the fifth raises
                    // ProtocolException, which ends the connection through the general catch
                    // below.
                    if (++heartbeats > 4)
                    {
                        throw new ProtocolException("too many pre-authentication heartbeat frames");
                    }
                }
            }

            // Impersonation needs the client to have written data first, which is why identity is
            // read only after the first non-heartbeat frame has been consumed.
            pipe.RunAsClient(new PipeStreamImpersonationWorker(() =>
            {
                using var identity = WindowsIdentity.GetCurrent();
                if (identity.ImpersonationLevel < TokenImpersonationLevel.Impersonation)
                {
                    // A token below Impersonation level would report the service's own account or
                    // an anonymous one, so the connection is refused instead of being attributed
                    // to the wrong user.
                    throw new UnauthorizedAccessException("impersonation level too low - fail closed");
                }
                author = new AuthorIdentity(identity.User.Value, identity.Name);
            }));
            Trace($"serve: identity {author.DisplayName}");

            // FullMode Wait only matters for WriteAsync; Send uses TryWrite, which returns false
            // on a full queue, so the depth set here is the point at which a slow client is
            // disconnected. The floor keeps the queue at 64 or more even if the configured depth
            // is smaller.
            var channel = Channel.CreateBounded<OutboundItem>(new BoundedChannelOptions(Math.Max(64, _config.MaxOutboundQueueDepth))
            {
                SingleReader = true,
                FullMode = BoundedChannelFullMode.Wait,
            });
            connection = new ClientConnection(pipe, channel.Writer, author, _host, _log);

            // Both background loops are started before the first frame is dispatched, so any reply
            // produced by that dispatch has a writer draining it.
            _ = Task.Run(() => OutboundLoop(connection, channel.Reader, connCts), connCts.Token);
            _ = Task.Run(() => ServerHeartbeatLoop(connection, connCts.Token), connCts.Token);

            Trace("serve: inbound loop");
            // The loop above exits only on a non-heartbeat frame, so this branch is not reached
            // from it; the else branch handles the normal case.
            if (first.Type == FrameType.Heartbeat)
            {
                // A heartbeat can be the first frame on the stream; answer it before the inbound loop.
                Heartbeat.Validate(in first);
                if (Heartbeat.IsPing(in first))
                {
                    connection.Send(OutboundItem.HeartbeatPong);
                }
            }
            else
            {
                DispatchInboundEnvelope(connection, EnvelopeFrom(first));
            }

            await InboundLoopAsync(connection, connCts.Token);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutdown.
        }
        catch (Exception ex)
        {
            Trace($"serve: client {author?.DisplayName ?? "?"} disconnected: {ex.GetType().Name} {ex.Message}");
            _log.Warning(-1, $"pipe client {author?.DisplayName ?? "?"} disconnected: {ex.Message}");
        }
        finally
        {
            // Cancelling first stops the writer and heartbeat loops before the room registration
            // is removed and the pipe is disposed, so they do not write to a pipe that is being
            // torn down.
            try { connCts.Cancel(); } catch { /* disposed */ }
            // OnDisconnect is guarded internally, so a second call from any other teardown path is
            // a no-op.
            try { connection?.OnDisconnect(); } catch { /* best effort */ }
            try { pipe.Dispose(); } catch { /* already gone */ }
            connCts.Dispose();
            Trace("serve: pipe disposed");
        }
    }

    private static ProtocolEnvelope EnvelopeFrom(Frame frame)
    {
        if (frame.Type != FrameType.Json)
        {
            throw new Protocol.FrameException($"expected a JSON frame, got {frame.Type}");
        }

        var envelope = JsonSerializer.Deserialize<ProtocolEnvelope>(frame.Span, ZallaVanJson.Options)
            ?? throw new FrameException("empty envelope");
        envelope.Validate();
        return envelope;
    }

    private void DispatchInboundEnvelope(ClientConnection connection, ProtocolEnvelope envelope)
    {
        if (envelope.Method == ZallaVan.Protocol.Methods.JoinRoom && !AllowJoin(connection.Author))
        {
            connection.Send(OutboundItem.For(ProtocolEnvelope.CreateError(
                envelope.Method,
                new ProtocolError(ZallaVan.Protocol.ErrorCodes.RateLimited, "too many joins per minute", true))
                with
            {
                CorrelationId = envelope.CorrelationId,
            }));
            return;
        }

        connection.HandleEnvelope(envelope);
    }

    /// <summary>Per-connection reader: the state machine of section 7 / design doc section 8.</summary>
    private async Task InboundLoopAsync(ClientConnection connection, CancellationToken ct)
    {
        // The read budget has a floor of 5 seconds. With an idle timeout of 30 it is 30 seconds
        // per frame, and the server ping interval below is 10 seconds, so a live client's pongs
        // arrive well within it.
        var readBudget = TimeSpan.FromSeconds(Math.Max(5, _config.ClientIdleTimeoutSeconds));

        while (!ct.IsCancellationRequested && connection.Pipe.IsConnected)
        {
            using var frameCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            frameCts.CancelAfter(readBudget);

            Frame frame;
            try
            {
                frame = await ZallaVan.Protocol.FrameReader.ReadFrameAsync(connection.Pipe, frameCts.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException($"client silent for >{readBudget.TotalSeconds:F0}s");
            }

            if (frame.Type == FrameType.Heartbeat)
            {
                Heartbeat.Validate(in frame);
                if (Heartbeat.IsPing(in frame))
                {
                    connection.Send(OutboundItem.HeartbeatPong);
                }

                continue;
            }

            DispatchInboundEnvelope(connection, EnvelopeFrom(frame));
        }
    }

    private async Task ServerHeartbeatLoop(ClientConnection connection, CancellationToken ct)
    {
        // The interval is a third of the idle timeout, with a floor of 2 seconds. For example, 30
        // gives 10 seconds and 4 gives 2 seconds rather than 1.
        var interval = TimeSpan.FromSeconds(Math.Max(2, _config.ClientIdleTimeoutSeconds / 3));
        try
        {
            while (!ct.IsCancellationRequested && connection.Pipe.IsConnected)
            {
                await Task.Delay(interval, ct);
                // This check is repeated after the delay because the pipe may have closed while
                // waiting, and a ping queued then would only hit a disposed pipe.
                if (ct.IsCancellationRequested || !connection.Pipe.IsConnected)
                {
                    break;
                }

                connection.Send(OutboundItem.HeartbeatPing);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task OutboundLoop(ClientConnection connection, ChannelReader<OutboundItem> reader, CancellationTokenSource connCts)
    {
        var ct = connCts.Token;
        try
        {
            // All items already queued are drained before waiting again; this task is the only
            // reader, matching SingleReader on the channel.
            while (await reader.WaitToReadAsync(ct))
            {
                while (reader.TryRead(out var item))
                {
                    switch (item.Kind)
                    {
                        case OutboundKind.Ping:
                            Heartbeat.WritePing(connection.Pipe);
                            break;
                        case OutboundKind.Pong:
                            Heartbeat.WritePong(connection.Pipe);
                            break;
                        default:
                            FrameWriter.WriteJsonEnvelope(connection.Pipe, item.Envelope);
                            break;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Client disconnected mid-write.
        }
        catch (ObjectDisposedException)
        {
            // Pipe disposed while a write was in flight - normal teardown.
        }
        catch (Exception ex)
        {
            // A faulted writer must never pass silently (leaves the client hanging on a response that will
            // never come). Unblock the reader and tear the connection down; the client's read gets EOF.
            if (ex is not IOException)
            {
                _log.Warning(-1, $"pipe outbound writer faulted for {connection.Author.DisplayName}: {ex.GetType().Name}: {ex.Message}");
            }
            try { connCts.Cancel(); } catch { /* already disposed */ }
            try { connection.Pipe.Dispose(); } catch { /* best effort */ }
        }
    }

    private bool AllowJoin(AuthorIdentity author)
    {
        // TickCount64 is monotonic, so wall-clock changes do not reset or extend the window. It is
        // measured in milliseconds, so 60_000 is one minute.
        long now = Environment.TickCount64;
        // Lists are keyed by SID, so every connection from the same user shares one budget. An
        // entry is never removed from the dictionary; only its ticks age out.
        var ticks = _joinTicks.GetOrAdd(author.Sid, _ => new List<long>());
        lock (ticks)
        {
            // This is a sliding window: with a limit of 5, a sixth join within any 60 seconds is
            // refused, and it becomes possible again once the oldest tick is more than a minute
            // old. Refused attempts are not recorded.
            ticks.RemoveAll(t => now - t > 60_000);
            if (ticks.Count >= _config.MaxJoinsPerUserPerMinute)
            {
                return false;
            }

            ticks.Add(now);
        }

        return true;
    }

    /// <summary>One connection's host-facing surface. Pure routing - no lock semantics here.</summary>
    internal sealed class ClientConnection
    {
        private readonly RoomHost _host;
        private readonly IEventLogger _log;
        private readonly ChannelWriter<OutboundItem> _outbound;
        private RoomContext _room;
        private string _clientInstanceId;
        // The exact send delegate registered with the joined RoomContext, kept so a rejoin can
        // evict this registration from the old room.
        private Action<ProtocolEnvelope> _registeredSend;
        private bool _isReady;
        private int _disconnected;

        public ClientConnection(
            NamedPipeServerStream pipe,
            ChannelWriter<OutboundItem> outbound,
            AuthorIdentity author,
            RoomHost host,
            IEventLogger log)
        {
            Pipe = pipe;
            _outbound = outbound;
            Author = author;
            _host = host;
            _log = log;
        }

        public NamedPipeServerStream Pipe { get; }

        public AuthorIdentity Author { get; }

        public void Send(OutboundItem item)
        {
            // Send never blocks a caller, including the room broadcasting to many clients; a full
            // queue costs only this connection.
            if (!_outbound.TryWrite(item))
            {
                // Dropping a response or a broadcast silently desyncs clients. When the bounded queue
                // is full the pipe is disposed instead, so the connection tears down.
                try { Pipe.Dispose(); } catch { /* already gone - reader unblocks */ }
            }
        }

        /// <summary>
        /// Evaluates the file's NTFS ACL against the impersonated client's token (under RunAsClient)
        /// and returns the client's access level; None refuses the join.
        /// </summary>
        private NtfsAccessLevel CheckClientNtfsAccess(string canonicalPath)
        {
            // A null descriptor, for example when the file cannot be read, is treated as no
            // access.
            byte[] sd = Win32.TryGetSecurityDescriptor(canonicalPath);
            if (sd == null)
            {
                return NtfsAccessLevel.None;
            }

            NtfsAccessLevel level = NtfsAccessLevel.None;
            Pipe.RunAsClient(new PipeStreamImpersonationWorker(() =>
            {
                using (var id = WindowsIdentity.GetCurrent())
                {
                    // Fail closed rather than checking access with the service's own identity.
                    if (id.ImpersonationLevel < TokenImpersonationLevel.Impersonation)
                    {
                        throw new System.UnauthorizedAccessException("impersonation level too low - fail closed");
                    }
                    // The check runs on the impersonated thread so that it uses the client's
                    // token, not the service's.
                    level = Win32.CheckAccessForCurrentImpersonatedThread(sd);
                }
            }));
            return level;
        }

        public void HandleEnvelope(ProtocolEnvelope envelope)
        {
            PipeServer.Trace("conn: envelope " + envelope.Method);
            if (envelope.Method == Methods.JoinRoom)
            {
                var join = envelope.ReadPayload<JoinRoomRequest>()
                    ?? throw new ProtocolException("JoinRoom payload missing");
                if (string.IsNullOrWhiteSpace(join.ClientInstanceId))
                {
                    throw new ProtocolException("JoinRoom ClientInstanceId missing");
                }

                // This delegate instance is both the room's registration and the key later used to
                // evict it, so it must be the same object that is stored in _registeredSend.
                Action<ProtocolEnvelope> sendCallback = env => Send(OutboundItem.For(env));

                // Same-connection rejoin: remember the previous registration so it can be evicted
                // once the new join has succeeded.
                RoomContext previousRoom = _room;
                string previousInstanceId = _clientInstanceId;
                Action<ProtocolEnvelope> previousSend = _registeredSend;

                // Resolve the target room before leaving the previous one, so a refused re-join leaves
                // the client in its current room untouched.
                var newRoom = _host.GetOrCreateRoom(
                    join,
                    Author,
                    out var error,
                    path => CheckClientNtfsAccess(path),
                    acquired => acquired.AddClient(join.ClientInstanceId, sendCallback));
                PipeServer.Trace("conn: join resolved, room=" + (newRoom == null ? "<refused>" : newRoom.RoomKey.Substring(0, 12)));
                if (newRoom == null)
                {
                    Send(OutboundItem.For(
                        ProtocolEnvelope.CreateError(envelope.Method, error) with
                        {
                            CorrelationId = envelope.CorrelationId,
                        }));
                    return;
                }

                // The join succeeded: leave the previous registration, unless this is a retry of the
                // same join (same room, same instance), which keeps the earlier ClientReady.
                if (!(previousRoom != null
                    && string.Equals(previousRoom.RoomKey, newRoom.RoomKey, StringComparison.Ordinal)
                    && string.Equals(previousInstanceId, join.ClientInstanceId, StringComparison.Ordinal)))
                {
                    if (previousRoom != null && previousInstanceId != null)
                    {
                        previousRoom.HandleClientDisconnect(previousInstanceId, previousSend);
                    }

                    _isReady = false;
                }

                // These three fields move together: OnDisconnect and rejoin use the instance id
                // and the delegate as a pair to evict from _room.
                _clientInstanceId = join.ClientInstanceId;
                _room = newRoom;
                _registeredSend = sendCallback;
            }

            if (_room == null)
            {
                Send(OutboundItem.For(
                    ProtocolEnvelope.CreateError(
                        envelope.Method,
                        new ProtocolError(ErrorCodes.NotEnabled, "join the room first")) with
                    {
                        CorrelationId = envelope.CorrelationId,
                    }));
                return;
            }

            // Until ClientReady, edits and commits are refused.
            if (!_isReady && (envelope.Method == Methods.SubmitCellOp || envelope.Method == Methods.CommitReady))
            {
                // Drop the file the client staged for this commit.
                if (envelope.Method == Methods.CommitReady)
                {
                    var pre = envelope.ReadPayload<CommitReadyRequest>();
                    // The commit id is validated before it is used to name a staged file, so the
                    // client's value cannot select an arbitrary path.
                    if (pre != null && SwapPaths.IsValidCommitId(pre.CommitId))
                    {
                        try { _room.Store.DeleteStagedFile(pre.CommitId); } catch { /* best effort */ }
                    }
                }

                Send(OutboundItem.For(
                    ProtocolEnvelope.CreateError(
                        envelope.Method,
                        new ProtocolError(ErrorCodes.AccessDenied, "ClientReady required before editing or committing")) with
                    {
                        CorrelationId = envelope.CorrelationId,
                    }));
                return;
            }

            if (envelope.Method == Methods.CommitReady)
            {
                var pre = envelope.ReadPayload<CommitReadyRequest>();
                // Write access is checked again at each save because permissions can change after
                // the join. Only ReadWrite passes, so read-only access is refused as well.
                if (CheckClientNtfsAccess(_room.CanonicalPath) != NtfsAccessLevel.ReadWrite)
                {
                    // Write access revoked since this client reached ClientReady: refuse the save and drop
                    // the staged file.
                    if (pre != null && SwapPaths.IsValidCommitId(pre.CommitId))
                    {
                        try { _room.Store.DeleteStagedFile(pre.CommitId); } catch { /* best effort */ }
                    }
                    var refused = new CommitReadyResponse(
                        _room.RoomKey,
                        pre?.CommitId ?? string.Empty,
                        CommitOutcome.RollbackToGeneration,
                        _room.Actor.CurrentLayoutVersion,
                        _room.Actor.CurrentSeq,
                        "NTFS write permission revoked");
                    Send(OutboundItem.For(
                        ProtocolEnvelope.Create(Methods.CommitReady, refused) with
                        {
                            CorrelationId = envelope.CorrelationId,
                        }));
                    return;
                }
            }

            var room = _room;

            Action<ProtocolEnvelope> senderFor = env => Send(OutboundItem.For(env));

            // Dispatch is blocked on synchronously, so frames from one connection are handled
            // strictly in order and the inbound loop waits until each one is done.
            ProtocolEnvelope reply = room.DispatchAsync(envelope, Author, _clientInstanceId, CancellationToken.None, senderFor)
                .GetAwaiter().GetResult();
            PipeServer.Trace("conn: dispatch returned (" + (reply == null ? "deferred" : reply.Method) + ")");

            // A null reply means the room accepted the request and answers through senderFor; only
            // then does the connection become ready.
            if (envelope.Method == Methods.ClientReady && reply == null)
            {
                _isReady = true;

                // A failed lock activation is logged and tears the connection down.
                try
                {
                    room.EnsureLockActivated();
                }
                catch (Exception ex)
                {
                    _log.Error(-1, $"lock activation failed for {room.RoomKey.Substring(0, 12)} ({Author.DisplayName}): {ex}");
                    // The exception is rethrown so the inbound loop ends and the finally block
                    // disconnects the client.
                    throw;
                }
            }
            else if (envelope.Method == Methods.LeaveRoom && reply == null)
            {
                // LeaveRoom detaches this connection from the room.
                _isReady = false;
                _room = null;
                _clientInstanceId = null;
                _registeredSend = null;
            }
        }

        public void OnDisconnect()
        {
            // The Interlocked flag makes the room cleanup run at most once, whichever teardown
            // path reaches it first.
            if (Interlocked.Exchange(ref _disconnected, 1) != 0)
            {
                return;
            }

            if (_room != null && _clientInstanceId != null)
            {
                _room.HandleClientDisconnect(_clientInstanceId, _registeredSend);
            }
        }
    }
}
