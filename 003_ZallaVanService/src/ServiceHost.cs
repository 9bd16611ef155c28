using System.Net.WebSockets;

namespace ZallaVan.Service;

public interface ISwapCallbacks
{
    void OnSwapPrepared(string commitId);
    SwapCompletion OnSwapCompleted(string commitId);
    SwapAbortResult OnSwapFailed(string commitId, SwapFailure failure);
}

public interface ISwapWorker
{
    /// <summary>
    /// The worker reports each swap's progress through the callbacks.
    /// </summary>
    void Run(SwapJob job, ISwapCallbacks callbacks);
}
