/*
 * Runs request/reply calls and event delivery over a named pipe to the ZallaVan service. A connect
 * opens the pipe and starts two background tasks: a read loop that routes each frame to a waiting
 * caller by correlation id or else to an event callback, and a heartbeat loop that pings and
 * closes the pipe after silence. Calls register a completion source in the shared pending table
 * before sending and remove it on every exit path. A pipe failure or Dispose faults every pending
 * caller, and one write lock orders requests, pings and pongs on the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZallaVan.Protocol;

namespace ZallaVan.AddIn;

/// <summary>A typed error envelope as an exception.</summary>
public sealed class ZallaVanProtocolException : Exception
{
    public ProtocolError Error { get; }

    public ZallaVanProtocolException(ProtocolError error)
        : base($"{error.Code}: {error.Message}")
    {
        Error = error;
    }
}

/// <summary>
/// Native named-pipe client to the ZallaVan service: correlation-id RPC and
/// heartbeat liveness (15s pings, 30s silence = dead).
/// </summary>
public sealed class ZallaVanConnection : IDisposable
{
    /// <summary>
    /// Null until a connect call, so SendFrame and CallAsync/CallSync require a prior connect.
    /// </summary>
    private NamedPipeClientStream? _pipe;
    private readonly string _server;
    private readonly string _clientInstanceId;
    private readonly object _writeLock = new();
    /// <summary>
    /// Maps correlation id to the caller awaiting its reply, guarded by _replyGate here; a reused
    /// id replaces the earlier waiter.
    /// </summary>
    internal readonly Dictionary<string, TaskCompletionSource<ProtocolEnvelope>> PendingReplies = new();
    private readonly object _replyGate = new();
    /// <summary>
    /// Environment.TickCount64 milliseconds at the last received frame or at connect, shared across
    /// threads through Volatile reads and writes.
    /// </summary>
    private long _lastFrameTicks;
    /// <summary>
    /// 0 while live and 1 once disposed; Interlocked.Exchange lets only the first Dispose run its
    /// body.
    /// </summary>
    private int _disposed;

    public ZallaVanConnection(string server, string clientInstanceId)
    {
        _server = server;
        _clientInstanceId = clientInstanceId;
    }

    public bool IsConnected =>
        _pipe?.IsConnected == true && Volatile.Read(ref _disposed) == 0;

    /// <summary>
    /// Callbacks run synchronously on the read-loop thread, so a slow handler delays every later
    /// frame, replies included.
    /// </summary>
    public Action<CellEditOp>? OnPeerOp { get; set; }
    public Action<CommitCompletedEvent>? OnCommitCompleted { get; set; }
    public Action<RoomPresenceEvent>? OnPresence { get; set; }
    public Action<string>? OnError { get; set; }

    public async Task ConnectAsync(TimeSpan timeout)
    {
        _pipe = new NamedPipeClientStream(
            _server, "ZallaVan",
            PipeDirection.InOut,
            PipeOptions.Asynchronous,
            TokenImpersonationLevel.Impersonation);
        // The timeout is truncated to whole milliseconds, and the loops start only after the
        // connect succeeds.
        await _pipe.ConnectAsync((int)timeout.TotalMilliseconds);
        // Without this seed, the first heartbeat check would compare against zero and close a
        // fresh connection.
        Volatile.Write(ref _lastFrameTicks, Environment.TickCount64);
        _ = Task.Run(ReadLoop);
        _ = Task.Run(HeartbeatLoop);
    }

    /// <summary>
    /// Synchronous connect for blocking callers that must not enter Excel's
    /// message pump.
    /// </summary>
    public void ConnectSync(TimeSpan timeout)
    {
        _pipe = new NamedPipeClientStream(
            _server, "ZallaVan",
            PipeDirection.InOut,
            PipeOptions.Asynchronous,
            TokenImpersonationLevel.Impersonation);
        _pipe.Connect((int)timeout.TotalMilliseconds);
        Volatile.Write(ref _lastFrameTicks, Environment.TickCount64);
        _ = Task.Run(ReadLoop);
        _ = Task.Run(HeartbeatLoop);
    }

    public async Task<ProtocolEnvelope> CallAsync(
        ProtocolEnvelope request, TimeSpan timeout)
    {
        // Asynchronous continuations keep the awaiting caller off the read-loop thread that calls
        // TrySetResult.
        var tcs = new TaskCompletionSource<ProtocolEnvelope>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Registering before sending ensures a fast reply finds its waiter and is not dispatched
        // as an event.
        lock (_replyGate) PendingReplies[request.CorrelationId] = tcs;
        try
        {
            SendFrame(request);
            // On timeout, a reply that arrives later finds no entry and falls through to
            // method-based dispatch.
            var reply = await tcs.Task.WaitAsync(timeout);
            if (reply.Error is { } err) throw new ZallaVanProtocolException(err);
            return reply;
        }
        finally
        {
            // Runs on success, timeout and failure; FailAllPending may already have cleared the
            // entry.
            lock (_replyGate) PendingReplies.Remove(request.CorrelationId);
        }
    }

    public ProtocolEnvelope CallSync(ProtocolEnvelope request, TimeSpan timeout)
    {
        var tcs = new TaskCompletionSource<ProtocolEnvelope>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_replyGate) PendingReplies[request.CorrelationId] = tcs;
        try
        {
            SendFrame(request);
            // A faulted task, such as a lost pipe, makes Wait throw AggregateException rather than
            // the inner IOException.
            if (!tcs.Task.Wait(timeout))
                throw new TimeoutException(
                    $"no reply for {request.Method} within {timeout.TotalSeconds:F0}s");
            var reply = tcs.Task.Result;
            if (reply.Error is { } err) throw new ZallaVanProtocolException(err);
            return reply;
        }
        finally
        {
            lock (_replyGate) PendingReplies.Remove(request.CorrelationId);
        }
    }

    public void SendFrame(ProtocolEnvelope envelope)
    {
        lock (_writeLock)
        {
            FrameWriter.WriteJsonEnvelope(_pipe!, envelope);
        }
    }

    private void ReadLoop()
    {
        try
        {
            while (_pipe?.IsConnected == true && Volatile.Read(ref _disposed) == 0)
            {
                // Any read, validation or deserialisation failure throws to the catch below and
                // ends the loop.
                var frame = FrameReader.ReadFrame(_pipe);
                // Every frame, heartbeat or not, counts as a sign of life.
                Volatile.Write(ref _lastFrameTicks, Environment.TickCount64);
                if (frame.Type == FrameType.Heartbeat)
                {
                    Heartbeat.Validate(in frame);
                    if (Heartbeat.IsPing(in frame))
                    {
                        lock (_writeLock) Heartbeat.WritePong(_pipe);
                    }
                    continue;
                }
                var envelope = JsonSerializer.Deserialize<ProtocolEnvelope>(
                    frame.Span, ZallaVanJson.Options)
                    ?? throw new FrameException("empty envelope");
                envelope.Validate();
                TaskCompletionSource<ProtocolEnvelope>? waiter;
                // A waiting correlation id takes priority over the method name, so a reply is
                // never treated as an event.
                lock (_replyGate) PendingReplies.TryGetValue(envelope.CorrelationId, out waiter);
                if (waiter is not null)
                {
                    waiter.TrySetResult(envelope);
                    continue;
                }
                // Frames with no waiter, an unknown method or an unreadable payload are dropped.
                if (envelope.Method == "SubmitCellOp" &&
                    envelope.ReadPayload<CellEditOp>() is { } op)
                {
                    OnPeerOp?.Invoke(op);
                    continue;
                }
                if (envelope.Method == "CommitCompleted" &&
                    envelope.ReadPayload<CommitCompletedEvent>() is { } done)
                {
                    OnCommitCompleted?.Invoke(done);
                    continue;
                }
                if (envelope.Method == "RoomPresence" &&
                    envelope.ReadPayload<RoomPresenceEvent>() is { } presence)
                {
                    OnPresence?.Invoke(presence);
                    continue;
                }
                if (envelope.Method == "Error" &&
                    envelope.Error is { } remoteError)
                {
                    OnError?.Invoke(remoteError.Message);
                }
            }
        }
        catch (Exception ex)
        {
            // Once disposed, OnError is suppressed, because Dispose itself closes the pipe and
            // makes the read throw.
            FailAllPending(new IOException($"pipe connection lost: {ex.Message}", ex));
            if (Volatile.Read(ref _disposed) == 0)
                OnError?.Invoke($"connection lost: {ex.Message}");
            return;
        }
        // A normal exit still faults any calls left waiting.
        FailAllPending(new IOException("pipe disconnected"));
    }

    /// <summary>
    /// Heartbeat liveness: ping every 15s, declare the connection dead after 30s
    /// of silence from the server. A timeout disposes the pipe, which ends the
    /// read loop and fails pending RPCs with a connection-lost exception.
    /// </summary>
    private async Task HeartbeatLoop()
    {
        // Because checks run every 15s, silence is noticed between about 30s and 45s after the
        // last frame.
        while (IsConnected)
        {
            await Task.Delay(TimeSpan.FromSeconds(15));
            if (!IsConnected) break;
            if (Environment.TickCount64 - Volatile.Read(ref _lastFrameTicks) > 30000)
            {
                // Closing the pipe makes the blocked read throw; _disposed stays 0, so the read
                // loop still raises OnError.
                try { _pipe?.Dispose(); } catch { }
                break;
            }
            try
            {
                lock (_writeLock) Heartbeat.WritePing(_pipe!);
            }
            catch
            {
                // A failed ping write is handled like silence.
                try { _pipe?.Dispose(); } catch { }
                break;
            }
        }
    }

    /// <summary>
    /// Snapshot and clear under the lock, then fault outside it; TrySetException ignores waiters
    /// that already completed.
    /// </summary>
    private void FailAllPending(Exception ex)
    {
        List<TaskCompletionSource<ProtocolEnvelope>> abandoned;
        lock (_replyGate)
        {
            abandoned = PendingReplies.Values.ToList();
            PendingReplies.Clear();
        }
        foreach (var tcs in abandoned)
            tcs.TrySetException(ex);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { _pipe?.Dispose(); } catch { }
        // Whichever failure reaches a waiter first, this one or the read loop's, is the one it
        // sees.
        FailAllPending(new ObjectDisposedException(nameof(ZallaVanConnection)));
    }
}
