using System.Threading;

namespace ZallaVan.AddIn;

/// <summary>
/// Monotonic service-connection generation. Every (re)connect advances it;
/// callers capture the value and check whether it is still current.
/// Thread-safe.
/// </summary>
internal sealed class ConnectionGeneration
{
    private int _current;
    /// <summary>
    /// The first Advance returns 1, so 0 never matches a real connection.
    /// </summary>
    internal int Advance() => Interlocked.Increment(ref _current);
    /// <summary>
    /// A captured generation is stale as soon as any later Advance runs.
    /// </summary>
    internal bool IsCurrent(int generation) => Volatile.Read(ref _current) == generation;
}
