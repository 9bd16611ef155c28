using System.Security.AccessControl;
using System.Security.Principal;

namespace ZallaVan.Service;

/// <summary>
/// Where the service keeps its data: ProgramData\ZallaVan with the journals, backups and logs
/// below it. config.json ships beside the executable.
/// </summary>
public static class ServicePaths
{
    public static string Root { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZallaVan");

    public static string ConfigJson => Path.Combine(AppContext.BaseDirectory, "config.json");
    public static string JournalDir => Path.Combine(Root, "journal");
    public static string BackupsDir => Path.Combine(Root, "backups");
    public static string LogsDir => Path.Combine(Root, "logs");

    /// <summary>
    /// Creates the data folders and restricts them to SYSTEM and Administrators (no inherited
    /// entries), since they hold licence state, journals and workbook backups. A failure to
    /// restrict is logged and the service goes on.
    /// </summary>
    public static void EnsureDataDirsHardened(IEventLogger log)
    {
        foreach (var dir in new[] { Root, JournalDir, BackupsDir, LogsDir })
        {
            Directory.CreateDirectory(dir);
            try
            {
                var security = new DirectorySecurity();
                security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                    security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null),
                        FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow));
                new DirectoryInfo(dir).SetAccessControl(security);
            }
            catch (Exception ex)
            {
                log.Warning(102, $"could not restrict {dir} to SYSTEM and Administrators: {ex.Message}");
            }
        }
    }
}
