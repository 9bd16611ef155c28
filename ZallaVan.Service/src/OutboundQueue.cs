using ZallaVan.Protocol;

namespace ZallaVan.Service;

/// <summary>Whether a queued item is a heartbeat PING/PONG marker or an envelope.</summary>
internal enum OutboundKind
{
    Ping,
    Pong,
    Envelope
}

/// <summary>
/// A queued item on a client's send channel: the two heartbeat markers
/// and protocol envelopes.
/// </summary>
internal readonly record struct OutboundItem(OutboundKind Kind, ProtocolEnvelope? Envelope)
{
    /// <summary>
    /// Heartbeat items are shared instances with a null Envelope; only Envelope items carry one.
    /// </summary>
    public static readonly OutboundItem HeartbeatPing = new(OutboundKind.Ping, null);
    public static readonly OutboundItem HeartbeatPong = new(OutboundKind.Pong, null);

    public static OutboundItem For(ProtocolEnvelope envelope) => new(OutboundKind.Envelope, envelope);
}
