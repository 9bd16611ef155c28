using ZallaVan.Protocol;

namespace ZallaVan.AddIn;

public sealed partial class RoomSession
{
    /// <summary>Set while CommitSync runs, so only one commit is in flight per session.</summary>
    private bool _committing;

    /// <summary>
    /// Commits the local workbook to the room: the copy is staged beside the shared file as
    /// <c>.zallavan.&lt;commit id&gt;.tmp</c> and the service swaps it over the shared file.
    /// Runs on the Excel main thread and blocks until the service answers, within
    /// <paramref name="timeout"/> when one is given. Throws when the commit is refused or fails, so
    /// the caller's prompt or recovery copy takes over.
    /// </summary>
    public void CommitSync(bool checkpoint, int? conflictSheetIndex, TimeSpan? timeout)
    {
        // A commit asked for while another runs (the JournalFull compaction of the drain below, or
        // a save queued while COM calls pump messages) is covered by the running one, which stages
        // the same workbook.
        if (_committing)
        {
            AddInLog.Info("commit: already in progress - request joins the running commit");
            return;
        }

        var deadline = timeout is { } limit ? DateTimeOffset.UtcNow + limit : (DateTimeOffset?)null;
        var wasDraining = _draining;
        _committing = true;
        // COM calls below pump messages. Holding the pump's flag keeps the apply timer from
        // re-entering, so no peer op lands between the snapshot seq and the staged copy.
        _draining = true;
        try
        {
            var busyRetries = 0;
            var supersededRetries = 0;
            var validationSelfHeals = 0;
            var forceShifts = false;
            while (true)
            {
                WaitExcelInteractive(Budget(TimeSpan.FromSeconds(2)));

                // A false reconnect means the offline work went to Recovery and the workbook was
                // reloaded, so nothing is left to commit.
                if (_connection is not { IsConnected: true } && !ReconnectSync(Budget(TimeSpan.FromSeconds(10))))
                {
                    return;
                }

                // Local ops go out first and peer ops are applied, so the staged copy matches the
                // applied watermark it declares. Submits that stay queued are kept and sent later.
                DrainPendingSubmits();
                DrainPeerAppliesWithWait(Budget(TimeSpan.FromSeconds(2)));

                var commitId = Guid.NewGuid().ToString("D");
                var workbookDirty = _workbook?.Saved == false && !_dirtyFromTrackedOpsOnly;
                var tabsChanged = HasTabOrderChanged();
                // Untracked or reordered content cannot go out as a pure-cell commit: it is sent as a
                // shifting checkpoint, and a tab change scopes it to the whole workbook.
                var shifts = CommitFlags.RequiresShiftingCheckpoint(Path3Dirty, _hasUntrackedDirty, workbookDirty, tabsChanged, forceShifts);
                var isCheckpoint = checkpoint || shifts;
                var snapshotSeq = _inFlight.LastAppliedSeq;
                var sha = StageLocalAndUploadWithRetries(commitId);
                var request = ProtocolEnvelope.Create("CommitReady", new CommitReadyRequest(
                    RoomKey, _clientInstanceId, commitId, CurrentLayoutVersion, snapshotSeq, sha,
                    isCheckpoint, shifts, tabsChanged ? null : conflictSheetIndex));
                var response = ReadReply<CommitReadyResponse>(_connection!.CallSync(request, Budget(TimeSpan.FromSeconds(60))));
                AddInLog.Info(
                    $"commit {commitId}: {response.Outcome} (checkpoint={isCheckpoint} shifts={shifts} snapshot={snapshotSeq} lv={response.AuthoritativeLayoutVersion} seq={response.AuthoritativeSeq})");

                switch (response.Outcome)
                {
                    case CommitOutcome.Saved:
                        // The staged copy is now the shared base. Queued submits stay queued; their
                        // values are in the new base and they are sequenced after its snapshot.
                        CurrentLayoutVersion = response.AuthoritativeLayoutVersion;
                        _baseSnapshotSeq = snapshotSeq;
                        Interlocked.Exchange(ref _serverBaseSnapshotSeq, Math.Max(Interlocked.Read(ref _serverBaseSnapshotSeq), snapshotSeq));
                        LastSeenSeq = Math.Max(LastSeenSeq, response.AuthoritativeSeq);
                        _loadedBaseSha256 = sha;
                        Path3Dirty = false;
                        _hasUntrackedDirty = false;
                        _dirtyFromTrackedOpsOnly = false;
                        ClearConflictScope();
                        SnapshotSheetOrder();
                        try
                        {
                            _workbook!.Saved = true;
                        }
                        catch
                        {
                        }

                        RefreshDirtySessionMarker();
                        SetCaption(SharedCaption());
                        return;

                    case CommitOutcome.ConfirmedNoEffect:
                        return;

                    // A peer's checkpoint changed the layout, so this copy cannot be brought up to
                    // date by catch-up and cannot be committed over it.
                    case CommitOutcome.Restartable when response.AuthoritativeLayoutVersion != CurrentLayoutVersion:
                        RecoverAndReloadSync(
                            "While you were saving, a coworker saved a change that inserted or removed rows, columns or sheets. To avoid overwriting their work, your version could not be saved to the shared workbook.\n\nThe sheet will now refresh with their latest update.");
                        return;

                    // Peer edits the checkpoint would overwrite: catch up on them and stage again.
                    case CommitOutcome.Restartable when supersededRetries < MaxSupersededRetries:
                        supersededRetries++;
                        SelfHealSequenceState(response.AuthoritativeLayoutVersion, response.AuthoritativeSeq);
                        continue;

                    // Another swap is in flight. The service keeps the staged file of a commit it
                    // did not take, so it is removed here and the retry stages under a new id.
                    case CommitOutcome.Saving when busyRetries < MaxBusyRetries:
                        busyRetries++;
                        try
                        {
                            File.Delete(Path.Combine(Path.GetDirectoryName(_netPath)!, ".zallavan." + commitId + ".tmp"));
                        }
                        catch
                        {
                        }

                        Thread.Sleep(Budget(TimeSpan.FromMilliseconds(Math.Min(250 * busyRetries, 2000))));
                        continue;

                    // The service refused the request as stated (seq ahead of it, staged file not
                    // found or not valid). The state is resynced once; a checkpoint is then sent as
                    // a shifting one, which the service does not check as an in-place edit.
                    case CommitOutcome.InvalidRequest when validationSelfHeals < MaxValidationSelfHeals:
                        validationSelfHeals++;
                        forceShifts = isCheckpoint;
                        SelfHealSequenceState(response.AuthoritativeLayoutVersion, response.AuthoritativeSeq);
                        continue;

                    default:
                        throw new InvalidOperationException(
                            (response.UserSummary ?? "the service did not accept the save") + " (" + response.Outcome + ")");
                }
            }
        }
        finally
        {
            _draining = wasDraining;
            _committing = false;
        }

        // The time left before the deadline, at most cap. Past the deadline the commit gives up.
        TimeSpan Budget(TimeSpan cap)
        {
            if (deadline is not { } end)
            {
                return cap;
            }

            var left = end - DateTimeOffset.UtcNow;
            if (left <= TimeSpan.Zero)
            {
                throw new TimeoutException($"commit did not finish within {timeout!.Value.TotalSeconds:F0}s");
            }

            return left < cap ? left : cap;
        }
    }
}
