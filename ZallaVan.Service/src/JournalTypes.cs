using System.Collections.Concurrent;
using System.Threading.Channels;

namespace ZallaVan.Service;

/// <summary>Coarse result buckets for activation refusals.</summary>
public enum ActivationRefusal { None, NotEnabled, ShareCachingEnabled, NotXlsx, ShareNotFound }

/// <summary>Snapshot <c>kind</c> values.</summary>
public enum BackupKind { Original, Swap }

/// <summary>
/// Windows Event Log identifiers. The numbers are part of the operator
/// contract and stay stable across releases.
/// </summary>
public enum EventId
{
    /// <summary>
    /// The hundreds digit groups events by area, which keeps new ids from colliding with existing
    /// ones.
    /// </summary>
    ServiceStarted = 100,
    ServiceStopped = 101,
    RoomActivated = 200,
    RoomEvicted = 201,
    CommitAccepted = 300,
    CommitRejected = 301,
    SwapCompleted = 310,
    SwapRolledBack = 311,
    JournalFullCompaction = 320,
    /// <summary>
    /// Values from 4000 upward flag conditions outside normal commit flow; they must not be
    /// renumbered.
    /// </summary>
    UnmanagedWriter = 4010,
    JournalQuarantined = 5000,
    ShareCachingRefused = 5010,
    PathNotEnabled = 5011,
}

/// <summary>EventLog sink.</summary>
public interface IEventLogger
{
    void Info(int id, string message);
    void Warning(int id, string message);
    void Error(int id, string message);
}

public static class JournalTypes
{
    /// <summary>
    /// These strings are stored in the journal, so changing one breaks reading existing journals.
    /// </summary>
    public const string Op = "op";
    public const string CommitIntent = "commit_intent";
    public const string CommitAborted = "commit_aborted";
    public const string Header = "room_header";
}
