/*
 * Exercises `SessionMaintenance` against a throwaway root with a fixed "now". Files and folders
 * are backdated relative to that time to test three things: crash recovery of dirty, unlocked
 * sessions; purging of closed session folders older than a day; and pruning of the Recovery folder
 * by age, byte cap and file cap with a 7-day protection.
 */
namespace ZallaVan.AddIn.Tests;

public sealed class RulesSessionMaintenanceTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2026, 3, 2, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// A GUID-named root per test instance, removed by `Dispose`.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "zv-maint-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Creates `sessions/&lt;name&gt;` under the root and writes each file with its last-write time
    /// set that many hours before `Now`, which is what the maintenance code compares.
    /// </summary>
    private string Session(string name, params (string File, string Text, int HoursAgo)[] files)
    {
        var dir = Path.Combine(_root, "sessions", name);
        Directory.CreateDirectory(dir);
        foreach (var (file, text, hoursAgo) in files)
        {
            File.WriteAllText(Path.Combine(dir, file), text);
            File.SetLastWriteTimeUtc(Path.Combine(dir, file), Now.UtcDateTime.AddHours(-hoursAgo));
        }
        return dir;
    }

    [Fact]
    public void Crash_recovery_copies_the_newest_workbook_of_each_unlocked_dirty_session()
    {
        var recovery = Path.Combine(_root, "Recovery");
        // The edited workbook (1h) is newer than last-save (2h), so its "edited" content is
        // recovered.
        var crashed = Session("crashed", ("Budget.xlsx", "edited", 1), ("last-save.xlsx", "committed", 2));
        SessionMaintenance.MarkSessionDirty(crashed, "Budget.xlsx");
        // Here last-save (1h) is newer than the workbook (3h), so the copy holds "newer" but is
        // still named after Plan, the file recorded in the marker.
        var committedLater = Session("later", ("Plan.xlsx", "old", 3), ("last-save.xlsx", "newer", 1));
        SessionMaintenance.MarkSessionDirty(committedLater, "Plan.xlsx");
        // No dirty marker, so this session is not recovered.
        Session("clean", ("Clean.xlsx", "x", 1));
        var live = Session("live", ("Live.xlsx", "in use", 1));
        SessionMaintenance.MarkSessionDirty(live, "Live.xlsx");

        // The open lock makes "live" look in use, so recovery skips it and leaves its marker.
        using (SessionMaintenance.TryOpenSessionLock(live))
        {
            Assert.True(SessionMaintenance.IsSessionLocked(live));
            var recovered = SessionMaintenance.RecoverCrashedSessions(Path.Combine(_root, "sessions"), recovery, Now);

            // Each recovered path is reduced to its name before `_recovered_` plus its content,
            // then sorted so the assertion does not depend on the order of the returned paths.
            Assert.Equal(
                new[] { "Budget:edited", "Plan:newer" },
                recovered.Select(p => Path.GetFileName(p).Split(new[] { "_recovered_" }, 2, StringSplitOptions.None)[0] + ":" + File.ReadAllText(p)).OrderBy(s => s));
            Assert.False(File.Exists(Path.Combine(crashed, SessionMaintenance.DirtyMarkerFileName)));
            Assert.True(File.Exists(Path.Combine(live, SessionMaintenance.DirtyMarkerFileName)));
        }

        // Disposing the lock handle unlocks the session.
        Assert.False(SessionMaintenance.IsSessionLocked(live));
    }

    [Fact]
    public void Purge_removes_only_unlocked_session_folders_older_than_a_day()
    {
        var sessions = Path.Combine(_root, "sessions");
        var old = Session("old");
        var fresh = Session("fresh");
        var oldButLive = Session("old-live");
        // 25 hours is past the one-day limit and 23 hours is not.
        Directory.SetLastWriteTimeUtc(old, Now.UtcDateTime.AddHours(-25));
        Directory.SetLastWriteTimeUtc(fresh, Now.UtcDateTime.AddHours(-23));

        using (SessionMaintenance.TryOpenSessionLock(oldButLive))
        {
            // Backdated to three days inside the `using` block, after the lock is open, so the
            // folder is old by its timestamp and survives only because it is locked.
            Directory.SetLastWriteTimeUtc(oldButLive, Now.UtcDateTime.AddDays(-3));
            Assert.Equal(new[] { old }, SessionMaintenance.PurgeClosedSessions(sessions, Now));
        }

        Assert.True(Directory.Exists(fresh));
        Assert.True(Directory.Exists(oldButLive));
    }

    [Fact]
    public void Prune_drops_recoveries_past_30_days_then_the_oldest_over_the_caps_but_never_within_7_days()
    {
        var dir = Path.Combine(_root, "Recovery");
        Directory.CreateDirectory(dir);
        // Writes a zero-filled file of the given size dated that many days before `Now`.
        string Write(string name, int daysAgo, int bytes)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllBytes(path, new byte[bytes]);
            File.SetLastWriteTimeUtc(path, Now.UtcDateTime.AddDays(-daysAgo));
            return path;
        }

        var ancient = Write("ancient.xlsx", 31, 1);
        var d20 = Write("d20.xlsx", 20, 40);
        var d10 = Write("d10.xlsx", 10, 40);
        var d8 = Write("d8.xlsx", 8, 40);
        Write("d6.xlsx", 6, 40);
        Write("d1.xlsx", 1, 40);

        // Over the byte cap (200 > 100): the oldest go first until it fits or only protected files remain.
        Assert.Equal(new[] { ancient, d20, d10, d8 }, SessionMaintenance.PruneRecovery(dir, Now, maxBytes: 100, maxFiles: 50));
        Assert.Equal(new[] { "d1.xlsx", "d6.xlsx" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));

        // Under the caps nothing within 30 days is touched; over the file cap only unprotected files go.
        Assert.Empty(SessionMaintenance.PruneRecovery(dir, Now));
        // Two files exceed a cap of one, but both are protected, so nothing is removed.
        Assert.Empty(SessionMaintenance.PruneRecovery(dir, Now, maxFiles: 1));
    }
}
