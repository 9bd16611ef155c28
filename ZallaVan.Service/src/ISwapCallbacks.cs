using System.Net.WebSockets;

namespace ZallaVan.Service;

/// <summary>
/// Result callbacks a <see cref="ISwapWorker"/> invokes against its owning room. The worker itself
/// never touches the watchdog or protocol — it only reports outcomes.
/// </summary>
public interface ISwapCallbacks
{
    /// <summary>
    /// OnSwapPrepared comes before at most one of completed or failed.
    /// </summary>
    void OnSwapPrepared(string commitId);
    SwapCompletion? OnSwapCompleted(string commitId);
    SwapAbortResult? OnSwapFailed(string commitId, SwapFailure failure);
}

public interface ISwapWorker
{
    /// <summary>
    /// The worker reports each swap's progress through the callbacks.
    /// </summary>
    void Run(SwapJob job, ISwapCallbacks callbacks);
}
