/*
 * Checks the rules the room jobs depend on. A layout-shifting checkpoint holds ops on its sheet
 * and then refuses them. The journal byte cap refuses an op without using up a seq. Recovery
 * replays journaled ops, settles a pending commit intent and quarantines a corrupt journal. Backup
 * pruning respects a swap count and a byte limit. The non-shifting checkpoint proof compares sheet
 * shapes. Enabled-path matching and the settings file are checked last. Most tests build an actor
 * on a scratch folder, ack ops through a ready handler, and inspect the actor, its replies and the
 * journal.
 */
using ZallaVan.Protocol;
using ZallaVan.Service;

namespace ZallaVan.Tests;

/// <summary>The rules the room jobs rest on: layout shifts, the journal cap, recovery, backups,
/// the non-shifting proof, enabled paths and the settings file.</summary>
public class ServiceRulesTests
{
    [Fact]
    public void A_shifting_checkpoint_holds_ops_on_its_sheet_then_refuses_them_and_later_stale_ops_as_LayoutShifted()
    {
        using var s = new ServiceScratch();
        var actor = s.NewActor(out var files);
        var c1 = ServiceScratch.Ready(actor, "c1");
        var c2 = ServiceScratch.Ready(actor, "c2");
        ServiceScratch.Ack(c1, s.Op("c1", "op-1"));
        var id = Guid.NewGuid().ToString("D");
        // The checkpoint declares a layout shift on sheet 1, so sheet 1 is frozen until the swap
        // settles.
        var accepted = c1.Handle(ProtocolEnvelope.Create(Methods.CommitReady,
            s.Commit(id, 1, ServiceScratch.Stage(files, id, "v1"), shifts: true, sheet: 1)));

        // The correlation id is set here so the delayed rejection can be matched to this request.
        var held = c2.Handle(ProtocolEnvelope.Create(Methods.SubmitCellOp, s.Op("c2", "held", sheet: 1)) with { CorrelationId = "corr-held" });
        // The op on the shifting sheet is held: no reply and no broadcast yet. An op on sheet 2 is
        // acked at once.
        Assert.Null(held.Reply);
        Assert.Empty(held.Broadcasts);
        Assert.True(ServiceScratch.Ack(c2, s.Op("c2", "other-sheet", sheet: 2)).Accepted);
        Assert.Equal(1, actor.HeldOpCount);

        var callbacks = new ServiceSwapCallbacks(actor);
        new DiskSwapWorker(files, new OpenXmlWorkbookInspector()).Run(accepted.SwapJob!, callbacks);
        // When the swap settles, the held op is refused as LayoutShifted. The refusal is addressed
        // to c2 and carries the original correlation id, and the layout moves to 2.
        var rejection = Assert.Single(callbacks.Result!.HeldRejections);
        Assert.Equal(("c2", "corr-held"), (rejection.ClientInstanceId, rejection.Envelope.CorrelationId));
        Assert.Equal(RejectReasons.LayoutShifted, rejection.Envelope.ReadPayload<SubmitCellOpAck>()!.RejectReason);
        Assert.Equal(2L, actor.CurrentLayoutVersion);

        // An op still built on layout 1 is refused only if it touches the shifted sheet, and the
        // reply gives 2 as the authoritative version. Layout 1 ops on sheet 2 and layout 2 ops on
        // sheet 1 are accepted.
        var stale = ServiceScratch.Ack(c2, s.Op("c2", "late-1", layout: 1, sheet: 1));
        Assert.Equal((false, RejectReasons.LayoutShifted, 2L), (stale.Accepted, stale.RejectReason, stale.AuthoritativeLayoutVersion));
        Assert.True(ServiceScratch.Ack(c2, s.Op("c2", "late-2", layout: 1, sheet: 2)).Accepted);
        Assert.True(ServiceScratch.Ack(c2, s.Op("c2", "late-3", layout: 2, sheet: 1)).Accepted);
    }

    [Fact]
    public void An_op_that_would_pass_the_journal_cap_is_refused_as_JournalFull_without_using_a_seq()
    {
        using var s = new ServiceScratch();
        // The journal cap is 1500 bytes, small enough that a few ops fill it.
        var actor = s.NewActor(out _, journalCap: 1500);
        var handler = ServiceScratch.Ready(actor, "c1");
        SubmitCellOpAck ack;
        int sent = 0;
        // Sends op-1, op-2 and so on until one is refused. The limit of 20 keeps the loop finite
        // if the cap is never reached, in which case the JournalFull assertion fails.
        do ack = ServiceScratch.Ack(handler, s.Op("c1", $"op-{++sent}"));
        while (ack.Accepted && sent < 20);

        Assert.Equal(RejectReasons.JournalFull, ack.RejectReason);
        Assert.True(sent > 1);
        // The refused op used no seq, so the seq equals the number of accepted ops.
        Assert.Equal(sent - 1, actor.CurrentSeq);
        // The byte count the actor tracks matches the file on disk and stays within the cap, so
        // the size check runs before the write.
        Assert.Equal(new FileInfo(s.JournalPath).Length, actor.JournalBytes);
        Assert.True(actor.JournalBytes <= 1500);
        // Nothing was recorded for the refused op, so resending it is refused again, not re-acked.
        Assert.False(ServiceScratch.Ack(handler, s.Op("c1", $"op-{sent}")).WasDuplicate);
    }

    [Fact]
    public void Recovery_replays_journaled_ops_with_their_dedup_entries()
    {
        using var s = new ServiceScratch();
        var before = s.NewActor(out var files);
        var handler = ServiceScratch.Ready(before, "c1");
        ServiceScratch.Ack(handler, s.Op("c1", "op-1"));
        ServiceScratch.Ack(handler, s.Op("c1", "op-2", row: 2));

        // Rebuilds the actor only from the journal and the file store, carrying nothing over from
        // the first actor.
        var recovered = RoomRecovery.Recover(s.RoomKey, s.JournalPath, files);

        Assert.Equal((false, 2), (recovered.Report.Quarantined, recovered.Report.ReplayedOps));
        var actor = recovered.Actor;
        // Two ops are replayed and there is still no snapshot, so the canonical file is stale.
        Assert.Equal((2L, 0L, true), (actor.CurrentSeq, actor.BaseSnapshotSeq, actor.CanonicalFileStale));
        var after = ServiceScratch.Ready(actor, "c1");
        // The dedup table is rebuilt too: resending op-1 returns its old seq 1, and a new op
        // continues at seq 3.
        var duplicate = ServiceScratch.Ack(after, s.Op("c1", "op-1"));
        Assert.Equal((true, 1L), (duplicate.WasDuplicate, duplicate.AssignedSeq));
        Assert.Equal(3L, ServiceScratch.Ack(after, s.Op("c1", "op-3")).AssignedSeq);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Recovery_settles_a_pending_commit_intent_by_the_canonical_files_hash(bool fileWasReplaced)
    {
        using var s = new ServiceScratch();
        var oldSha = ServiceScratch.Sha(s.Canonical);
        var before = s.NewActor(out var files);
        var handler = ServiceScratch.Ready(before, "c1");
        ServiceScratch.Ack(handler, s.Op("c1", "op-1"));
        var id = Guid.NewGuid().ToString("D");
        var newSha = ServiceScratch.Stage(files, id, "v1");
        handler.Handle(ProtocolEnvelope.Create(Methods.CommitReady, s.Commit(id, 1, newSha)));
        before.OnSwapPrepared(id); // the intent is durable; the service stops before the swap settles
        if (fileWasReplaced) files.ReplaceWithStaged(id);

        // A new LocalFileStore is used, so the outcome depends only on the journal and the
        // canonical file's current hash.
        var recovered = RoomRecovery.Recover(s.RoomKey, s.JournalPath, new LocalFileStore(s.Canonical));

        var actor = recovered.Actor;
        // If the canonical file already has the staged hash, the intent is finalized. Otherwise it
        // is aborted.
        Assert.Equal((fileWasReplaced, !fileWasReplaced), (recovered.Report.IntentFinalized, recovered.Report.IntentAborted));
        // Finalized gives layout 2, snapshot 1, the new hash, and a file that is not stale because
        // op 1 is inside the snapshot. Aborted keeps layout 1, no snapshot, the old hash, and a
        // stale file.
        Assert.Equal(fileWasReplaced ? (2L, 1L, newSha, false) : (1L, 0L, oldSha, true),
            (actor.CurrentLayoutVersion, actor.BaseSnapshotSeq, actor.BaseFileSha256, actor.CanonicalFileStale));
        Assert.False(File.Exists(files.StagedPathFor(id)));
        var last = new RoomJournal(s.JournalPath, long.MaxValue).Scan();
        // A finalized commit leaves the journal as a single header line. An aborted one ends with
        // an abort line for this commit id.
        if (fileWasReplaced) Assert.IsType<RoomHeaderJournalLine>(Assert.Single(last));
        else Assert.Equal(id, Assert.IsType<CommitAbortedJournalLine>(last[^1]).CommitId);
    }

    [Theory]
    [InlineData(1, true)]
    [InlineData(2, false)]
    public void Recovery_quarantines_a_corrupt_interior_line_but_drops_a_torn_last_line(int corruptLine, bool quarantined)
    {
        using var s = new ServiceScratch();
        var before = s.NewActor(out var files);
        var handler = ServiceScratch.Ready(before, "c1");
        ServiceScratch.Ack(handler, s.Op("c1", "op-1"));
        ServiceScratch.Ack(handler, s.Op("c1", "op-2", row: 2));
        var lines = File.ReadAllLines(s.JournalPath);
        lines[corruptLine] = lines[corruptLine][..20];
        File.WriteAllLines(s.JournalPath, lines);

        var recovered = RoomRecovery.Recover(s.RoomKey, s.JournalPath, files);

        Assert.Equal(quarantined, recovered.Report.Quarantined);
        Assert.Equal(quarantined, recovered.Actor.Quarantined);
        // A corrupt interior line quarantines the room: the journal is moved aside into a
        // quarantine artifact. A torn last line is simply dropped.
        Assert.Equal(quarantined, !File.Exists(s.JournalPath) && RoomJournal.HasQuarantineArtifact(s.JournalPath));
        var next = ServiceScratch.Ack(ServiceScratch.Ready(recovered.Actor, "c1"), s.Op("c1", "op-3"));
        // A quarantined actor refuses new ops with AccessDenied, while a recovered one keeps
        // accepting them.
        Assert.Equal(quarantined ? (false, "AccessDenied") : (true, (string?)null), (next.Accepted, next.RejectReason));
        if (quarantined)
            Assert.Throws<InvalidOperationException>(() => s.NewActor(out _));
    }

    [Fact]
    public void Backup_pruning_drops_the_oldest_swaps_first_and_never_the_last_original()
    {
        using var s = new ServiceScratch();
        var root = Path.Combine(s.Dir, "backups");
        var dir = Path.Combine(root, s.RoomKey);
        Directory.CreateDirectory(dir);
        void Put(string name, int bytes, int minutesAgo)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllBytes(path, new byte[bytes]);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-minutesAgo));
        }
        string[] Left() => new BackupStore(root).List(s.RoomKey).Select(p => Path.GetFileName(p)).ToArray();
        // The original is written 10 minutes ago and swap-1 to swap-4 at 9 to 6 minutes ago, so
        // swap-4 is the newest.
        Put("original-1.xlsx", 100, 10);
        for (int i = 1; i <= 4; i++) Put($"swap-{i}.xlsx", 100, 10 - i);

        // A limit of two swaps keeps swap-3 and swap-4, the newest, and keeps the original.
        new BackupStore(root, maxSwapsPerRoom: 2, maxBytesPerRoom: 10_000).Prune(s.RoomKey);
        Assert.Equal(["original-1.xlsx", "swap-3.xlsx", "swap-4.xlsx"], Left());

        Put("original-2.xlsx", 1000, 1);
        // In total 1000 + 3 × 100 = 1300 bytes exceed the 500-byte cap. Every swap and the older
        // original go, and the newest original stays even though it alone is over the cap.
        new BackupStore(root, maxSwapsPerRoom: 2, maxBytesPerRoom: 500).Prune(s.RoomKey);
        Assert.Equal(["original-2.xlsx"], Left());
    }

    private static WorkbookShape Shape(string sheets)
    {
        // "1=A1:C10;2=" : sheetId=dimension ref, an empty ref meaning no dimension element.
        var parsed = sheets.Split(';').Select(p => p.Split('=')).Select(p => (Id: long.Parse(p[0]), Ref: p[1] == "" ? null : p[1])).ToList();
        // Sheet ids keep their written order, and each dimension gets a worksheet part path built
        // from its sheet id.
        return new WorkbookShape(parsed.Count, parsed.Select(p => p.Id).ToList(),
            parsed.Select(p => new SheetDimension($"xl/worksheets/sheet{p.Id}.xml", p.Id, p.Ref)).ToList());
    }

    [Theory]
    [InlineData("1=A1:C10", "1=A1:C12", 12, 2, null)]
    [InlineData("1=", "1=B2:D4", 4, 4, "<dimension ref=\"B2:D4\"/> on sheet 1 grew")]
    [InlineData("1=", "1=D4", 4, 4, null)]
    [InlineData("1=A1:C10", "1=", 1, 1, null)]
    [InlineData("1=A1:C10", "1=A1:D12", 12, 2, "<dimension ref=\"A1:D12\"/> on sheet 1 grew")]
    [InlineData("1=A1:C10", "1=A1:C10;2=A1", 1, 1, "Worksheet count changed (1 -> 2)")]
    [InlineData("1=A1:C10;2=A1", "2=A1;1=A1:C10", 1, 1, "Worksheet sheetId order changed at position 1")]
    [InlineData("1=A1:C10;2=", "1=A1:C10;2=A1:B2", 1, 1, "Unexpected <dimension ref=\"A1:B2\"/> on sheet 2")]
    [InlineData("1=A1:C10", "1=A1:C10:Q", 1, 1, "Unparseable <dimension")]
    public void NonShiftingCheckpointValidator_allows_growth_only_within_the_edited_cells(
        string canonical, string staged, int row, int col, string? reason)
    {
        // A single op that edits one cell at (row, col). The validator checks the staged shape
        // against the canonical shape and these edits.
        var op = new CellEditOp(1, 1, "room", "op-1", "S-1", "ann", "c1", DateTimeOffset.UnixEpoch, 1,
            [new CellUpdate(row, col, Value: CellValue.Number(1))]);
        // A null result means the checkpoint is accepted. Otherwise the reason must begin with the
        // expected text.
        var actual = NonShiftingCheckpointValidator.Validate(Shape(staged), Shape(canonical), [op]);
        if (reason is null) Assert.Null(actual);
        else Assert.StartsWith(reason, actual);
    }

    /// <summary>
    /// Matching ignores case, treats / like \, ignores a trailing separator and handles UNC roots.
    /// A sibling such as Database is not under Data, and neither is the folder itself. A bare \\ or
    /// an empty entry admits nothing.
    /// </summary>
    [Theory]
    [InlineData(@"D:\Data\a.xlsx", @"D:\Data", true)]
    [InlineData(@"d:\data\sub\a.xlsx", @"D:\DATA\", true)]
    [InlineData("D:/Data/a.xlsx", @"D:\Data", true)]
    [InlineData(@"\\srv\rooms\a.xlsx", "//srv/rooms/", true)]
    [InlineData(@"D:\Database\a.xlsx", @"D:\Data", false)]
    [InlineData(@"D:\Data", @"D:\Data", false)]
    [InlineData(@"\\srv\rooms\a.xlsx", @"\\", false)]
    [InlineData(@"D:\Data\a.xlsx", "", false)]
    public void ShareEnforcement_admits_only_paths_strictly_under_an_enabled_folder(string path, string enabled, bool admitted) =>
        Assert.Equal(admitted, ShareEnforcement.IsPathUnderAnyEnabled(path, [enabled]));

    [Fact]
    public void The_shipped_config_json_loads_and_a_custom_file_sets_paths_and_limits()
    {
        // The shipped file enables no paths, requires the caching mode setting, and maps exactly
        // to the default config.
        var shipped = ServiceSettings.Load(ServicePaths.ConfigJson);
        Assert.True(File.Exists(ServicePaths.ConfigJson));
        Assert.Equal((0, true), (shipped.EnabledPaths.Length, shipped.RequireCachingModeNone));
        Assert.Equal(ServiceConfig.Default, shipped.ToServiceConfig());

        using var s = new ServiceScratch();
        var path = Path.Combine(s.Dir, "config.json");
        // JSON keys are camelCase, and the doubled backslashes decode to D:\Shares\Rooms.
        File.WriteAllText(path, """{ "enabledPaths": ["D:\\Shares\\Rooms"], "limits": { "maxCatchUpPageBytes": 131072 } }""");
        var custom = ServiceSettings.Load(path);
        Assert.Equal([@"D:\Shares\Rooms"], custom.EnabledPaths);
        // Only the one limit given changes; every other limit falls back to the default.
        Assert.Equal(ServiceConfig.Default with { MaxCatchUpPageBytes = 131072 }, custom.ToServiceConfig());
    }
}
