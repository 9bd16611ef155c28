using ExcelDna.Integration;
using ExcelMs = Microsoft.Office.Interop.Excel;

namespace ZallaVan.AddIn;

public sealed partial class AddInEntry
{
    /// <summary>
    /// Called by Excel-DNA on Excel's main thread when the add-in loads: binds the workbook
    /// events, then preserves crashed sessions and clears out old session and recovery files.
    /// </summary>
    public void AutoOpen()
    {
        Current = this;
        _mainThreadId = Environment.CurrentManagedThreadId;
        _app = (ExcelMs.Application)ExcelDnaUtil.Application;
        _app.WorkbookOpen += OnWorkbookOpen;
        _app.SheetChange += OnSheetChange;
        _app.WorkbookBeforeSave += OnWorkbookBeforeSave;
        _app.WorkbookBeforeClose += OnWorkbookBeforeClose;
        _app.WorkbookActivate += OnWorkbookActivate;
        AddInLog.Info("AutoOpen: workbook events bound");

        // Recovery runs before the purge, so a crashed session is copied out before its folder
        // can expire.
        string sessions = Path.Combine(SessionsRoot(), "sessions");
        string recovery = Path.Combine(SessionsRoot(), "Recovery");
        var now = DateTimeOffset.Now;
        try
        {
            foreach (string path in SessionMaintenance.RecoverCrashedSessions(sessions, recovery, now))
                AddInLog.Info("AutoOpen: recovered unsaved work of a crashed session to " + path);
            int purged = SessionMaintenance.PurgeClosedSessions(sessions, now).Count;
            int pruned = SessionMaintenance.PruneRecovery(recovery, now).Count;
            AddInLog.Info($"AutoOpen: housekeeping done ({purged} closed session(s) purged, {pruned} recovery file(s) pruned)");
        }
        catch (Exception ex) { AddInLog.Error("AutoOpen: housekeeping failed: " + ex.Message); }
    }

    /// <summary>
    /// Called by Excel-DNA when the add-in unloads: unbinds the workbook events, then leaves and
    /// disposes every open session.
    /// </summary>
    public void AutoClose()
    {
        if (_app != null)
        {
            _app.WorkbookOpen -= OnWorkbookOpen;
            _app.SheetChange -= OnSheetChange;
            _app.WorkbookBeforeSave -= OnWorkbookBeforeSave;
            _app.WorkbookBeforeClose -= OnWorkbookBeforeClose;
            _app.WorkbookActivate -= OnWorkbookActivate;
        }

        List<RoomSession> open;
        lock (_gate)
        {
            open = _sessionsByWorkbook.Values.ToList();
            _sessionsByWorkbook.Clear();
        }
        foreach (var session in open)
        {
            try { session.LeaveSync(); }
            finally { session.Dispose(); }
        }
        AddInLog.Info($"AutoClose: events unbound, {open.Count} session(s) left");
    }

    /// <summary>
    /// Promotes a freshly opened workbook into a room when it is eligible: the session joins,
    /// opens its private local copy in place of the shared file and is registered under that
    /// copy's path. A failed join is cleaned up and, if the shared file was closed, reopens it.
    /// </summary>
    private async Task PromoteAsync(ExcelMs.Workbook wb)
    {
        string fullName;
        try { fullName = wb.FullName; }
        catch { return; }

        lock (_gate)
        {
            // A fallback reopen is consumed here, so a later open of the same file is promoted.
            if (_fallbackReopenPaths.Remove(fullName)) return;
            if (_promotingPaths.Contains(fullName) || _sessionsByWorkbook.ContainsKey(fullName)) return;
            // The session's own local copies live under SessionsRoot() and are never promoted.
            if (fullName.StartsWith(SessionsRoot(), StringComparison.OrdinalIgnoreCase)) return;
            _promotingPaths.Add(fullName);
        }

        try
        {
            var refusal = await Task.Run(() => Eligibility.Check(fullName));
            if (refusal != EligibilityRefusal.None)
            {
                AddInLog.Info($"promotion: {fullName} not shared ({refusal})");
                return;
            }
            if (!fullName.StartsWith(@"\\", StringComparison.Ordinal))
            {
                AddInLog.Info($"promotion: {fullName} is a local file; not shared");
                return;
            }

            AddInLog.Info($"promotion: {fullName} is eligible; joining its room");
            var session = await RunOnExcelStaAsync(() => new RoomSession(_app!, fullName, NewClientInstanceId(), SessionsRoot(), fullName)
            {
                HasPromotionWindowEdits = () => { lock (_gate) return _editedDuringPromotion.Contains(fullName); },
            });
            try
            {
                await session.JoinAsync();
                lock (_gate) _sessionsByWorkbook[session.LocalPath] = session;
                AddInLog.Info($"promotion: {fullName} joined as {session.LocalPath}");
            }
            catch (Exception ex)
            {
                AddInLog.Error($"promotion: join failed for {fullName}: {ex.GetType().Name}: {ex.Message}; staying unshared");
                await RecoverFailedPromotionAsync(session, fullName);
            }
        }
        catch (Exception ex)
        {
            AddInLog.Error($"promotion: {fullName} failed: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            lock (_gate)
            {
                _promotingPaths.Remove(fullName);
                _editedDuringPromotion.Remove(fullName);
            }
        }
    }
}
