using System.Runtime.InteropServices;

namespace ZallaVan.Service;

/// <summary>
/// Every minute, enumerate open SMB files under enabled room paths and warn on
/// any read-write handle to a workbook (unmanaged writer detected —
/// typically Excel with the ZallaVan add-in disabled).
/// </summary>
public sealed class NetFileEnumMonitor : IDisposable
{
    private readonly string[] _enabledPaths;
    private readonly IEventLogger _log;
    private Timer? _timer;
    private DateTimeOffset _lastMonitorErrorUtc;

    public NetFileEnumMonitor(string[] enabledPaths, IEventLogger log)
    {
        _enabledPaths = enabledPaths;
        _log = log;
    }

    public void Start() =>
        _timer = new Timer(_ => Scan(), null,
            TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(1));

    /// <summary>
    /// Enumeration failures tend to repeat identically on every tick, so they
    /// are logged at Warning level at most once per hour rather than once per
    /// minute.
    /// </summary>
    private void LogMonitorFailureThrottled(string detail)
    {
        var now = DateTimeOffset.UtcNow;
        // _lastMonitorErrorUtc starts at its default (year 1), so the first failure is always
        // logged.
        if (now - _lastMonitorErrorUtc < TimeSpan.FromHours(1)) return;
        _lastMonitorErrorUtc = now;
        _log.Warning((int)EventId.UnmanagedWriter, $"unmanaged-writer monitor degraded: {detail}");
    }

    public void Dispose() => _timer?.Dispose();

    internal void Scan()
    {
        try
        {
            // Level 3 asks for FILE_INFO_3 records, and uint.MaxValue as the preferred length lets
            // the call size the buffer to hold every entry.
            var rc = Win32.NetFileEnum(null, null, null, Win32.FileInfoLevel3, out var buf,
                uint.MaxValue, out var read, out _, 0);
            // A nonzero status means buf was not handed back, which is why this return comes
            // before the try that frees it.
            if (rc != 0)
            {
                LogMonitorFailureThrottled($"NetFileEnum failed with Win32 status {rc}.");
                return;
            }
            try
            {
                // FILE_INFO_3 entries sit back to back in the returned buffer, so entry i starts
                // at buf + i * size.
                var size = Marshal.SizeOf<Win32.FILE_INFO_3>();
                for (int i = 0; i < read; i++)
                {
                    var info = Marshal.PtrToStructure<Win32.FILE_INFO_3>(
                        buf + i * size);
                    var path = info.fi3_pathname ?? string.Empty;
                    // Each root is normalised to backslashes with exactly one trailing separator,
                    // so "\\srv\rooms" matches "\\srv\rooms\a.xlsx" but not "\\srv\rooms2\a.xlsx".
                    bool enabled = _enabledPaths.Any(p => path.StartsWith(
                        p.Replace('/', '\\').TrimEnd('\\') + "\\",
                        StringComparison.OrdinalIgnoreCase));
                    if (!enabled || !path.EndsWith(".xlsx",
                        StringComparison.OrdinalIgnoreCase)) continue;
                    var name = Path.GetFileName(path);
                    // Files named ".zallavan.*" and Office "~$" lock files are skipped, so only the
                    // workbooks themselves are reported.
                    if (name.StartsWith(".zallavan.",
                            StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith("~$",
                            StringComparison.OrdinalIgnoreCase)) continue;
                    // permissions: FILE_READ_DATA=0x1, FILE_WRITE_DATA=0x2.
                    bool writable = (info.fi3_permissions & Win32.FilePermissionWrite) != 0;
                    if (writable)
                    {
                        _log.Warning((int)EventId.UnmanagedWriter,
                            $"unmanaged SMB write handle: user={info.fi3_username} path={path} fileId={info.fi3_id} (Excel may be running with a disabled ZallaVan add-in).");
                    }
                }
            }
            finally { Win32.NetApiBufferFree(buf); }
        }
        catch (Exception ex)
        {
            // Any throw inside Scan also goes through the hourly throttle, so a repeating fault
            // never escapes onto the timer thread.
            LogMonitorFailureThrottled($"NetFileEnum scan threw {ex.GetType().Name}: {ex.Message}");
        }
    }
}
