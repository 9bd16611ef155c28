/*
 * Hosts the service's components under the Windows service manager, or runs them interactively
 * through ServiceComponents. Start brings them up in dependency order: settings and hardened data
 * folders, the licence manager (evaluated once), the RoomHost (orphan staged files cleaned before
 * it starts), the share monitor, then the client and admin pipes. Stop closes the pipes first so
 * no new requests arrive, then disposes the monitor and host.
 */
using System.ServiceProcess;

namespace ZallaVan.Service;

/// <summary>Windows service shell: starts the RoomHost, the named-pipe servers
/// and the NetFileEnumMonitor; stop keeps held locks.</summary>
public sealed class ZallaVanWindowsService : ServiceBase
{
    public const string ServiceNameConst = "ZallaVanService";
    private readonly ServiceComponents _components;

    public ZallaVanWindowsService()
    {
        ServiceName = ServiceNameConst;
        CanShutdown = true;
        CanStop = true;
        var log = new EventLogWriter();
        // Both the logger and the licence auditor write to the event log; the interactive path
        // supplies its own sinks.
        _components = new ServiceComponents(log, new EventLogLicenseAuditor(log));
    }

    protected override void OnStart(string[] args) => _components.Start();

    protected override void OnStop() => _components.Stop();
}

/// <summary>The components the service starts and stops, with their logging sinks; the
/// interactive start runs them without the service manager, logging to the console.</summary>
internal sealed class ServiceComponents(IEventLogger log, ZallaVan.Licensing.ILicenseAuditor auditor)
{
    private RoomHost? _host;
    private PipeServer? _pipe;
    private AdminPipeServer? _adminPipe;
    private ZallaVan.Licensing.LicenseManager? _licenses;
    private NetFileEnumMonitor? _monitor;
    private readonly IEventLogger _log = log;

    public void Start()
    {
        var settings = ServiceSettings.Load(ServicePaths.ConfigJson);
        ServicePaths.EnsureDataDirsHardened(_log);
        _licenses = new ZallaVan.Licensing.LicenseManager(
            ServicePaths.Root, auditor,
            null, null, true);
        // The result is discarded; evaluating once up front sets state before any pipe can ask for
        // it.
        _licenses.Evaluate(); // prime state
        _host = new RoomHost(settings.ToServiceConfig(), _log, ServicePaths.JournalDir,
            ServicePaths.BackupsDir)
        {
            EnabledPaths = settings.EnabledPaths,
            RequireCachingModeNone = settings.RequireCachingModeNone,
            Licenses = _licenses,
        };
        // Runs before Start so the host begins without leftover staged files.
        _host.CleanupOrphanStagedFiles();
        _host.Start();
        _monitor = new NetFileEnumMonitor(settings.EnabledPaths, _log);
        _monitor.Start();
        _pipe = new PipeServer(_host, settings.ToServiceConfig(), _log, false);
        _pipe.Start();
        // ZallaVanAdmin pipe (SYSTEM + BUILTIN\Administrators only).
        _adminPipe = new AdminPipeServer(_licenses, _log);
        _adminPipe.Start();
        _log.Info((int)EventId.ServiceStarted,
            $"ZallaVan service started; {settings.EnabledPaths.Length} enabled path(s); pipe {PipeServer.PipeName}; admin pipe {AdminPipeServer.PipeName}.");
    }

    /// <summary>
    /// Each member is null-checked, so Stop is harmless after a Start that failed partway.
    /// </summary>
    public void Stop()
    {
        _pipe?.Stop();
        _adminPipe?.Stop();
        _monitor?.Dispose();
        _host?.Dispose();
        _log.Info((int)EventId.ServiceStopped, "ZallaVan service stopped (locks deliberately retained; journal durable).");
    }
}
