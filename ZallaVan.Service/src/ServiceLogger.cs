/*
 * Sends service and license diagnostics either to the Windows event log or to the console.
 * EventLogWriter tries the ZallaVan event log first. It also appends to a size-capped service.log
 * when that write fails, and for every warning or error. EnsureSource registers the event source
 * ahead of those writes. The two auditors map license audit levels onto these outputs, and the
 * event-log auditor treats any unlisted level as an error.
 */
using System.Diagnostics;
using ZallaVan.Licensing;

namespace ZallaVan.Service;

public sealed class EventLogWriter : IEventLogger
{
    private const string Source = "ZallaVan Service";
    private const string LogName = "ZallaVan";
    /// <summary>
    /// When service.log is over 5 MiB (5,242,880 bytes), it is renamed to service.log.1, replacing
    /// any earlier copy, so at most two such files remain.
    /// </summary>
    private const long MaxFallbackLogBytes = 5 * 1024 * 1024;
    /// <summary>
    /// Static, so every EventLogWriter instance in the process shares it for the size check,
    /// rotation and append.
    /// </summary>
    private static readonly object FileLogGate = new();

    /// <summary>
    /// Creates the event source in the ZallaVan log if it is not registered yet.
    /// </summary>
    public static void EnsureSource()
    {
        if (!EventLog.SourceExists(Source))
            EventLog.CreateEventSource(Source, LogName);
    }

    public void Info(int id, string message) =>
        Write(EventLogEntryType.Information, id, message);

    public void Warning(int id, string message) =>
        Write(EventLogEntryType.Warning, id, message);

    public void Error(int id, string message) =>
        Write(EventLogEntryType.Error, id, message);

    private static void Write(EventLogEntryType type, int id, string message)
    {
        bool logged = false;
        // Any exception from opening or writing the event log leaves logged false, which sends the
        // message to the file instead.
        try
        {
            using var log = new EventLog(LogName) { Source = Source };
            log.WriteEntry(message, type, id);
            logged = true;
        }
        catch { /* event source not yet registered → file log below */ }
        // Warnings and errors always go to the on-disk log as well.
        if (!logged || type == EventLogEntryType.Warning ||
            type == EventLogEntryType.Error)
        {
            WriteFallbackFile(type, id, message);
        }
    }

    private static void WriteFallbackFile(EventLogEntryType type, int id, string message)
    {
        try
        {
            var dir = ServicePaths.LogsDir;
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "service.log");
            lock (FileLogGate)
            {
                // The size is checked before appending, so the file can pass the cap by one
                // message before the next write rotates it.
                if (File.Exists(file) && new FileInfo(file).Length > MaxFallbackLogBytes)
                    File.Move(file, file + ".1", overwrite: true);
                File.AppendAllText(file,
                    $"{DateTimeOffset.UtcNow:O} {type} [{id}] {message}{Environment.NewLine}");
            }
        }
        catch { /* logging must never take the service down */ }
    }
}

/// <summary>Used when running interactively rather than under the SCM.</summary>
public sealed class ConsoleEventLogger : IEventLogger
{
    public void Info(int id, string message) =>
        Console.Out.WriteLine($"[{id}] {message}");
    public void Warning(int id, string message) =>
        Console.Out.WriteLine($"[{id}] {message}");
    public void Error(int id, string message) =>
        Console.Error.WriteLine($"[{id}] {message}");
}

/// <summary>License diagnostics → the ZallaVan event log.</summary>
public sealed class EventLogLicenseAuditor : ILicenseAuditor
{
    private readonly EventLogWriter _log;
    public EventLogLicenseAuditor(EventLogWriter log) => _log = log;

    public void Audited(LicenseAuditLevel level, int eventId, string message)
    {
        switch (level)
        {
            case LicenseAuditLevel.Info: _log.Info(eventId, message); break;
            case LicenseAuditLevel.Warning: _log.Warning(eventId, message); break;
            // Error and any other level value both go to the Error entry type.
            default: _log.Error(eventId, message); break;
        }
    }
}

/// <summary>License diagnostics → stdout.</summary>
public sealed class ConsoleLicenseAuditor : ILicenseAuditor
{
    /// <summary>
    /// Every level goes to stdout, whereas ConsoleEventLogger sends errors to stderr.
    /// </summary>
    public void Audited(LicenseAuditLevel level, int eventId, string message) =>
        Console.Out.WriteLine($"[{eventId}] {message}");
}
