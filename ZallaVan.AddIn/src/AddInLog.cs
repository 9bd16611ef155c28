namespace ZallaVan.AddIn;

/// <summary>
/// Local diagnostics log: <c>%LOCALAPPDATA%\ZallaVan\logs\addin.log</c>. Lightweight, append,
/// best-effort — a failure to log must NEVER break the add-in.
/// </summary>
public static class AddInLog
{
    private static readonly object Gate = new();
    public static bool Enabled { get; set; } = true; /// Master switch, default ON. Set false to disable logging entirely.
    private const long MaxLogBytes = 5 * 1024 * 1024; /// Bound on log growth: one rollover generation at addin.log.1.
    public static void Info(string message) => Write("INFO ", message);
    public static void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message)
    {
        // Disabled logging returns before any file system access.
        if (!Enabled) return;
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZallaVan", "logs");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "addin.log");
            lock (Gate)
            {
                // A file over 5 MB is moved to addin.log.1, replacing any earlier generation, so
                // at most about two files' worth of log is kept.
                if (File.Exists(path) && new FileInfo(path).Length > MaxLogBytes)
                {
                    string rolled = path + ".1";
                    // The size check and move are inside the lock so two writers in this process
                    // cannot roll the file twice.
                    File.Move(path, rolled, overwrite: true);
                }
                File.AppendAllText(path, $"{DateTimeOffset.Now:HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }
        catch { } // swallow — logging is observability, never a correctness dependency
    }
}
