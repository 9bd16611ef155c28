namespace ZallaVan.Service;

// Outcome of rebuilding one room; `Actor` is always restored, a quarantined one is flagged in `Report`.
public sealed record RecoveryReport(
    bool Quarantined, bool IntentFinalized, bool IntentAborted, int ReplayedOps, string? Error);

/// <summary>
/// Actor is returned even when quarantined, so the host can still serve and report the room.
/// </summary>
public sealed record RecoveryResult(RoomActor Actor, RecoveryReport Report);

// Rebuilds one room's actor from disk: reads `RoomJournal.ScanWithDiagnostics`, folds every line into a
// `RoomState`, settles a pending commit intent against the canonical file's hash, then
// hands the result to `RoomActor.Restore`.
public static class RoomRecovery
{
    public static RecoveryResult Recover(string roomKey, string journalPath, IFileStore files,
        ServiceConfig? config = null, TimeProvider? clock = null)
    {
        ServiceConfig cfg = config ?? ServiceConfig.Default;
        RoomJournal journal = new(journalPath, cfg.MaxJournalBytesPerRoom);
        RoomState state = new();

        // A room with no live journal but a quarantined one is quarantined instead of silently
        // recreated from scratch.
        if (!File.Exists(journalPath) && RoomJournal.HasQuarantineArtifact(journalPath))
        {
            // A missing live journal next to a quarantine artifact means an earlier run
            // quarantined this room; recreating it empty would discard that evidence.
            state.Quarantined = true;
            return new RecoveryResult(
                RoomActor.Restore(roomKey, state, journal, files, cfg, clock),
                new RecoveryReport(true, false, false, 0,
                    "Room has an unresolved quarantined journal artifact; refusing automatic recreation."));
        }

        (IReadOnlyList<IJournalLine> lines, int corruptLineCount) = journal.ScanWithDiagnostics();
        // Any corrupt interior line quarantines the whole journal before folding, so partial
        // replay never runs against a damaged file.
        if (corruptLineCount > 0)
        {
            files.Quarantine(journalPath, $".quarantine-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}");
            state.Quarantined = true;
            return new RecoveryResult(
                RoomActor.Restore(roomKey, state, journal, files, cfg, clock),
                new RecoveryReport(true, false, false, 0,
                    $"Journal contained {corruptLineCount} corrupt interior line(s); journal quarantined."));
        }

        // 1. Require a room_header: the last one seeds the room's state.
        int headerIndex = -1;
        // Every header resets state, so only the last header's values survive; lines before it are
        // never replayed.
        for (int i = 0; i < lines.Count; i++)
        {
            if (lines[i] is RoomHeaderJournalLine header)
            {
                headerIndex = i;
                state.CurrentLayoutVersion = header.CurrentLayoutVersion;
                state.BaseSnapshotSeq = header.BaseSnapshotSeq;
                // CurrentSeq starts at the snapshot seq, so the first replayed op must be
                // BaseSnapshotSeq + 1.
                state.CurrentSeq = header.BaseSnapshotSeq;
                state.BaseFileSha256 = header.BaseFileSha256;
                state.ShiftHistory.Clear();
                if (header.ShiftHistory is not null)
                {
                    state.ShiftHistory.AddRange(header.ShiftHistory);
                }
                // A header without ShiftHistory: seed at most one shift, into the current version.
                else if (header.CurrentLayoutVersion > 1)
                {
                    // For example, version 5 with no history seeds one shift from 4 to 5, and its
                    // sheet is left unknown.
                    state.ShiftHistory.Add(new LayoutShift(header.CurrentLayoutVersion - 1,
                        header.CurrentLayoutVersion, null));
                }
            }
        }

        if (headerIndex < 0)
        {
            // The journal may have vanished between checks, so quarantine only when the file is
            // still there.
            if (File.Exists(journalPath))
            {
                files.Quarantine(journalPath, $".quarantine-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}");
            }

            state.Quarantined = true;
            return new RecoveryResult(
                RoomActor.Restore(roomKey, state, journal, files, cfg, clock),
                new RecoveryReport(true, false, false, 0,
                    "Journal contained no room_header line; journal quarantined."));
        }

        // 2. Fold every line after the header into state, re-validating each EditOp exactly as a
        //    live room would, so a corrupt or tampered journal cannot smuggle an invalid mutation.
        CommitIntent? pendingIntent = null;
        int replayed = 0;
        for (int i = headerIndex + 1; i < lines.Count; i++)
        {
            switch (lines[i])
            {
                case OpJournalLine opLine:
                    // Ops at or below the snapshot's seq are already part of the canonical file.
                    if (opLine.EditOp is not null && opLine.EditOp.Seq <= state.BaseSnapshotSeq)
                    {
                        continue;
                    }

                    string? opError = null;
                    if (opLine.EditOp is null || !opLine.EditOp.IsValid(out opError))
                    {
                        files.Quarantine(journalPath,
                            $".quarantine-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}");
                        state.Quarantined = true;
                        return new RecoveryResult(
                            RoomActor.Restore(roomKey, state, new RoomJournal(journalPath,
                                    cfg.MaxJournalBytesPerRoom), files, cfg, clock),
                            new RecoveryReport(true, false, false, 0,
                                $"Journal contained semantically invalid op ({opError ?? "null EditOp"}); journal quarantined."));
                    }

                    // Seq must grow by exactly one: with CurrentSeq 10 the next op must be 11, and
                    // a gap or a repeat quarantines.
                    long expected = state.CurrentSeq + 1;
                    if (opLine.EditOp.Seq != expected)
                    {
                        files.Quarantine(journalPath,
                            $".quarantine-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}");
                        state.Quarantined = true;
                        return new RecoveryResult(
                            RoomActor.Restore(roomKey, state, new RoomJournal(journalPath,
                                    cfg.MaxJournalBytesPerRoom), files, cfg, clock),
                            new RecoveryReport(true, false, false, 0,
                                $"Journal sequence anomaly: expected Seq {expected}, found {opLine.EditOp.Seq}; journal quarantined."));
                    }

                    state.CurrentSeq = opLine.EditOp.Seq;
                    // Later ops with the same ClientOpId overwrite earlier ones, keeping the
                    // newest seq for dedup.
                    state.DedupByClientOpId[opLine.EditOp.ClientOpId] = opLine.EditOp.Seq;
                    state.LiveOps.Add(opLine.EditOp);
                    replayed++;
                    break;

                case CommitIntentJournalLine intentLine:
                    // A later intent supersedes an earlier one that never got resolved.
                    pendingIntent = intentLine.Intent;
                    break;

                case CommitAbortedJournalLine:
                    // An abort clears only the most recent intent; an intent written after it
                    // stays pending.
                    pendingIntent = null;
                    break;
            }
        }

        // Defensive clamp: an empty replay must never leave CurrentSeq behind the snapshot.
        if (state.CurrentSeq < state.BaseSnapshotSeq)
        {
            state.CurrentSeq = state.BaseSnapshotSeq;
        }

        RecoveryReport report = new(false, false, false, replayed, null);

        // 3. A trailing CommitIntent means the canonical swap straddled the crash: decide forward
        //    or back by checking whether the on-disk canonical file actually holds that commit yet.
        if (pendingIntent is not null)
        {
            CommitIntent intent = pendingIntent;
            // A missing canonical file gives null, which matches neither branch below and so leads
            // to quarantine.
            string? canonicalSha = File.Exists(files.CanonicalPath) ? files.ComputeSha256(files.CanonicalPath) : null;

            // The canonical file already holds the new commit: roll forward, fold the commit into
            // the base, and compact the journal.
            if (canonicalSha is not null &&
                string.Equals(canonicalSha, intent.NewBaseSha256, StringComparison.OrdinalIgnoreCase))
            {
                long priorLayoutVersion = state.CurrentLayoutVersion;
                state.BaseSnapshotSeq = intent.CommitSeq;
                // CurrentSeq only moves forward; replayed ops past CommitSeq keep their higher
                // seq.
                if (state.CurrentSeq < intent.CommitSeq)
                {
                    state.CurrentSeq = intent.CommitSeq;
                }

                state.BaseFileSha256 = intent.NewBaseSha256;
                state.CurrentLayoutVersion = intent.NewLayoutVersion;
                // A shift is recorded only when the layout version rises and the commit moves
                // cells.
                if (intent.NewLayoutVersion > priorLayoutVersion && intent.ShiftsCells)
                {
                    state.ShiftHistory.Add(new LayoutShift(priorLayoutVersion, intent.NewLayoutVersion,
                        intent.AffectedSheetIndex));
                }

                state.DropDedupAtOrBelow(intent.CommitSeq);
                state.DropOpsAtOrBelow(intent.CommitSeq);
                journal.Rewrite(
                    RoomHeaderJournalLine.For(state.CurrentLayoutVersion, state.BaseSnapshotSeq, state.BaseFileSha256,
                        state.CanonicalFileStale, state.ShiftHistory.ToArray()), intent.CommitSeq);
                // After dropping folded ops, the report counts the surviving dedup entries instead
                // of the lines replayed.
                report = report with { IntentFinalized = true, ReplayedOps = state.DedupByClientOpId.Count };
            }
            else if (canonicalSha is not null && string.Equals(canonicalSha, state.BaseFileSha256,
                         StringComparison.OrdinalIgnoreCase))
            {
                journal.Append(CommitAbortedJournalLine.For(intent.CommitId));
                files.DeleteStagedFile(intent.CommitId);
                report = report with { IntentAborted = true };
            }
            else
            {
                // A hash matching neither state means the canonical file cannot be reconciled with
                // the journal.
                files.Quarantine(journalPath, $".quarantine-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}");
                state.Quarantined = true;
                report = report with
                {
                    Quarantined = true,
                    ReplayedOps = 0,
                    Error = "Canonical file sha matched neither the CommitIntent nor the prior base file; journal quarantined."
                };
            }
        }

        return new RecoveryResult(
            RoomActor.Restore(roomKey, state, journal, files, cfg, clock),
            report);
    }
}
