using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ExcelDna.Integration;
using ZallaVan.Protocol;
using ExcelMs = Microsoft.Office.Interop.Excel;

namespace ZallaVan.AddIn;

/// <summary>Excel-DNA add-in entry: routes workbook events to ZallaVan room sessions.</summary>
public sealed partial class AddInEntry : IExcelAddIn
{
    private ExcelMs.Application? _app;
    private int _mainThreadId;
    private readonly Dictionary<string, RoomSession> _sessionsByWorkbook =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _fallbackReopenPaths =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _promotingPaths =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Full names of workbooks that were edited while their promotion was still running.
    /// </summary>
    private readonly HashSet<string> _editedDuringPromotion =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly object _gate = new();

    public static AddInEntry? Current { get; private set; }

    /// <summary>
    /// Local (non-network) session folder for durable state — machine-specific, per-user.
    /// </summary>
    public static string SessionsRoot()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZallaVan");
    }

    internal static string NewClientInstanceId()
    {
        return $"client-{Environment.MachineName}-{Environment.UserName}-{Guid.NewGuid():N}";
    }

    // Excel fires Workbook_Open synchronously inside its own workbook-open call. Returning immediately
    // lets Excel finish opening the file; promotion runs later via ExcelAsyncUtil.QueueAsMacro, on
    // Excel's main thread, outside workbook-open.
    private void OnWorkbookOpen(ExcelMs.Workbook wb)
    {
        ExcelAsyncUtil.QueueAsMacro(() => { PromoteAsync(wb); });
    }

    /// <summary>
    /// Cleans up after a failed promotion: releases the join workbook, disposes the session and,
    /// if the network workbook was closed during the join, reopens the original file.
    /// </summary>
    private async Task RecoverFailedPromotionAsync(RoomSession session, string originalFullName)
    {
        // The flag is read before the session is disposed, because disposal may drop the state it
        // reports.
        bool closedNetworkBook = session.NetworkBookClosedDuringJoin;
        await RunOnExcelStaAsync(() =>
        {
            session.CleanupFailedJoinBookSync();
            session.Dispose();

            // Record the path before reopening; drop it again if the reopen fails.
            if (closedNetworkBook && !string.IsNullOrEmpty(originalFullName) && _app != null)
            {
                // The path is recorded before Open so the resulting Workbook_Open can recognise
                // this reopen as a fallback; the set is shared with event handlers, so it is
                // guarded by _gate.
                lock (_gate) _fallbackReopenPaths.Add(originalFullName);
                try
                {
                    _app.Workbooks.Open(originalFullName);
                }
                catch (Exception ex)
                {
                    lock (_gate) _fallbackReopenPaths.Remove(originalFullName);
                    AddInLog.Error("fallback reopen failed for " + originalFullName + ": " + ex.Message);
                }
            }
            return true;
        });
    }

    private Task<T> RunOnExcelStaAsync<T>(Func<T> action)
    {
        // Already on Excel's main thread: the action runs inline, because queueing a macro and
        // awaiting it from the main thread would never complete.
        if (Environment.CurrentManagedThreadId == _mainThreadId)
        {
            try { return Task.FromResult(action()); }
            catch (Exception ex) { return Task.FromException<T>(ex); }
        }

        // Continuations run asynchronously so that an awaiting caller does not resume inside the
        // queued macro on Excel's thread.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        ExcelAsyncUtil.QueueAsMacro(() =>
        {
            try { tcs.TrySetResult(action()); }
            catch (Exception ex) { tcs.TrySetException(ex); }
        });
        return tcs.Task;
    }

    private Task RunOnExcelStaAsync(Action action)
    {
        return RunOnExcelStaAsync(() =>
        {
            action();
            return true;
        });
    }

    /// <summary>
    /// Whether this Excel instance is blocked on a modal state right now (edit mode, an open dialog or
    /// menu): <c>Application.Ready</c> is false then, or the Open command is disabled.
    /// </summary>
    private static bool ExcelBusyWithModalState()
    {
        try
        {
            var app = (ExcelMs.Application)ExcelDnaUtil.Application;
            if (!app.Ready) return true;
            // Control id 18 is read as the Open command; when it is disabled Excel is treated as
            // modal.
            if (app.CommandBars.FindControl(Id: 18) is { } c
                && !c.Enabled)
                return true;
        }
        catch
        {
            // Any COM failure while probing is treated as busy, so callers hold off rather than
            // act during an unknown state.
            return true;
        }
        return false;
    }

    private RoomSession? SessionOf(ExcelMs.Workbook wb)
    {
        // Sessions are keyed by FullName, compared case-insensitively, so a workbook whose name
        // changed no longer finds its session.
        lock (_gate)
            return _sessionsByWorkbook.TryGetValue(wb.FullName, out var s) ? s : null;
    }

    private void OnSheetChange(object sh, ExcelMs.Range target)
    {
        try
        {
            if (sh is not ExcelMs.Worksheet ws) return;
            var wb = (ExcelMs.Workbook)ws.Parent!;
            var session = SessionOf(wb);
            if (session != null)
            {
                session.OnSheetChange(ws, target);
            }
            else
            {
                // No session yet: if this workbook is being promoted, remember that it was edited
                // while the promotion was running.
                string fullName = wb.FullName;
                lock (_gate)
                {
                    // Edits are recorded only for paths currently being promoted; edits to
                    // unrelated unshared workbooks are ignored.
                    if (_promotingPaths.Contains(fullName)) _editedDuringPromotion.Add(fullName);
                }
            }
        }
        catch (Exception ex) { AddInLog.Error($"sheet-change dispatch failed: {ex}"); }
    }

    private void OnWorkbookBeforeSave(ExcelMs.Workbook wb, bool saveAsUi, ref bool cancel)
    {
        RoomSession? session = SessionOf(wb);
        if (session == null) return;

        if (saveAsUi)
        {
            /* Save As detaches the workbook from the session with a bounded flush, then lets
               the dialog's own save proceed. */
            DetachAndLeave(session, wb, flushIfDirty: true, flushTimeout: TimeSpan.FromSeconds(3), preserveDirtyMarker: false);
            return;
        }

        /* A plain save is cancelled and replaced by a commit through the session. */
        cancel = true;
        ExcelAsyncUtil.QueueAsMacro(() =>
        {
            SafeCommit(session, wb);
        });
    }

    private void SafeCommit(RoomSession session, ExcelMs.Workbook wb)
    {
        // The loop repeats only when the user picks Retry; every other outcome returns.
        while (true)
        {
            try
            {
                session.CommitOnSaveSync();
                return;
            }
            catch (Exception ex)
            {
                // A safety copy is attempted before the prompt, so the message can tell the user
                // where their work is.
                session.TrySaveEmergencyRecoveryCopy(out string? path, out bool isFresh);
                string recovery;
                if (path != null)
                {
                    if (isFresh)
                    {
                        recovery =
                            $"\n\nA current local safety copy has ALREADY been saved to:\n{path}";
                    }
                    else
                    {
                        recovery =
                            $"\n\nAn earlier local safety snapshot is available at:\n{path}\n(Your latest edits remain open on screen.)";
                    }
                }
                else
                {
                    recovery = "\n\nYour edits remain open on screen.";
                }

                try
                {
                    var answer = MessageBox.Show(
                        $"ZallaVan could not save to the network share right now:\n{ex.Message}{recovery}\n\n" +
                        "Yes = Retry saving to the share now\n" +
                        "No = Detach from ZallaVan and open Save As to save a separate copy right now\n" +
                        "Cancel = Keep editing on screen",
                        "ZallaVan - Save Fallback", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                    if (answer == DialogResult.Yes) continue; // retry
                    if (answer == DialogResult.No)
                    {
                        // explicit code path to SaveAs.
                        DetachAndLeave(session, wb, false);
                        try
                        {
                            _app?.Dialogs[ExcelMs.XlBuiltInDialog.xlDialogSaveAs]
                                .Show();
                        }
                        catch (Exception dex)
                        {
                            AddInLog.Error("SaveAs fallback dialog failed: " + dex.Message);
                        }
                    }
                }
                catch { /* cannot show UI */ }
                return; // Cancel == keep editing
            }
        }
    }

    private void OnWorkbookBeforeClose(ExcelMs.Workbook wb, ref bool cancel)
    {
        RoomSession? session = SessionOf(wb);
        if (session == null) return;
        // A session that is closing its own workbook suppresses this handler so it is not detached
        // twice.
        if (session.SuppressCloseHandling) return;

        /* The flush is time-bounded so an unreachable server cannot wedge Excel inside BeforeClose. */
        bool flushed = session.TryFlushBeforeLeaveSync(TimeSpan.FromSeconds(15), out string? localRecovery, out bool isFreshRecoverySnapshot);
        if (!flushed)
        {
            bool displayAllowed = true;
            // With alerts turned off no prompt is shown and the close proceeds.
            try { displayAllowed = _app?.DisplayAlerts ?? true; } catch { }
            if (displayAllowed)
            {
                string recoveryText = localRecovery == null
                    ? "\n\nWARNING: ZallaVan could NOT save a local safety copy of your current changes."
                    : isFreshRecoverySnapshot
                        ? $"\n\nA current local safety copy has been saved to:\n{localRecovery}"
                        : $"\n\nYour current workbook could not be copied, so only an earlier safety snapshot exists at:\n{localRecovery}";
                string recoveryAction = isFreshRecoverySnapshot
                    ? "Click OK to close now (keeping the local safety copy), or Cancel to keep Excel open and retry saving."
                    : "Click Cancel to keep Excel open and save manually (recommended), or OK to close and discard unsaved changes.";
                try
                {
                    var warn = MessageBox.Show(
                        "ZallaVan could not reach the server to save your latest changes before closing." +
                        recoveryText + "\n\n" + recoveryAction,
                        "ZallaVan - Unsaved Offline Changes", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                    if (warn == DialogResult.Cancel)
                    {
                        cancel = true;
                        // Cancelling keeps both the workbook and its session attached.
                        return; // keep open so the user can still save manually rather than lose state
                    }
                }
                catch { }
            }
        }
        // Detach without a second flush.
        DetachAndLeave(
            session,
            wb,
            flushIfDirty: false,
            preserveDirtyMarker: !flushed && !isFreshRecoverySnapshot);
        if (flushed || isFreshRecoverySnapshot)
        {
            // Suppress the native Excel "Save File" prompt
            try { wb.Saved = true; } catch { }
        }
    }

    private void DetachAndLeave(
        RoomSession session,
        ExcelMs.Workbook wb,
        bool flushIfDirty,
        TimeSpan? flushTimeout = null,
        bool preserveDirtyMarker = false)
    {
        // The map entry is removed first, so events raised during the leave no longer route to
        // this session.
        lock (_gate) _sessionsByWorkbook.Remove(session.LocalPath);
        try
        {
            if (preserveDirtyMarker)
                SessionMaintenance.MarkSessionDirty(
                    Path.GetDirectoryName(session.LocalPath)!,
                    Path.GetFileName(session.LocalPath));
            // The marker is written both before and after leaving, so it persists even if leaving
            // clears it.
            session.LeaveSync(flushIfDirty, flushTimeout);
            if (preserveDirtyMarker)
                SessionMaintenance.MarkSessionDirty(
                    Path.GetDirectoryName(session.LocalPath)!,
                    Path.GetFileName(session.LocalPath));
        }
        finally
        {
            // The session is disposed even if marking or leaving throws.
            session.Dispose();
        }
    }

    private void OnWorkbookActivate(ExcelMs.Workbook wb)
    {
        var session = SessionOf(wb);
        // Only sessions with a caption suffix refresh on activation.
        if (session != null && !string.IsNullOrEmpty(session.CaptionSuffix)) session.RefreshCaption();
    }
}
