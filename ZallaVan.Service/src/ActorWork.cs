using ZallaVan.Protocol;

namespace ZallaVan.Service;

/// <summary>
/// Work items handed to the actor. Both pipe requests and host actions use this single work-item type.
/// </summary>
internal abstract record ActorWork
{
    /// <summary>
    /// A protocol request from the bridge.
    /// </summary>
    /// <param name="Envelope">
    /// Decoded protocol envelope.
    /// </param>
    /// <param name="Author">
    /// Author identity of the request.
    /// </param>
    /// <param name="ClientInstanceId">
    /// Identifier that distinguishes concurrent client instances.
    /// </param>
    /// <param name="ReplySource">
    /// Completion source for the synchronous request/reply path.
    /// </param>
    /// <param name="DirectReplySend">
    /// Optional callback that writes a reply envelope directly to the originating connection.
    /// </param>
    public sealed record Request(
        ProtocolEnvelope Envelope,
        AuthorIdentity Author,
        string ClientInstanceId,
        TaskCompletionSource<ProtocolEnvelope> ReplySource,
        Action<ProtocolEnvelope>? DirectReplySend = null) : ActorWork;

    /// <summary>
    /// A host-initiated command that the actor runs on its own thread.
    /// </summary>
    /// <param name="Label">
    /// Short label describing the action.
    /// </param>
    /// <param name="Body">
    /// Delegate that performs the action when invoked by the actor.
    /// </param>
    public sealed record Action(string Label, System.Action Body) : ActorWork;
}
