/*
 * Pins down the add-in's pure decision rules, none of which touch Excel. `EditClassifier.Classify`
 * maps an observed edit plus options to a path, a shift flag and an optional sheet scope.
 * `CommitFlags` decide between a pure cell commit and a checkpoint. `ComApplyErrorClassifier`
 * decides which COM failures are retried. `CellTextEscaper` prefixes text that would be read as a
 * formula.
 */
namespace ZallaVan.AddIn.Tests;

public class RulesEditTests
{
    // SheetIndex, SheetMembershipChanged, TabOrderChanged, CoordinatesShifted, SpillOrTableDimensionChanged,
    // CellCount, AmbiguousWithStructural, ValueDirty, NonShiftingDirty | allow rectangles, path3 unsafe | expected
    [Theory]
    [InlineData(2, true, false, false, false, 1, false, false, false, true, false, EditPath.ShiftingCheckpoint, true, null)]
    [InlineData(2, false, true, false, false, 1, false, false, false, true, false, EditPath.ShiftingCheckpoint, true, null)]
    [InlineData(2, false, false, true, false, 1, false, false, false, true, false, EditPath.ShiftingCheckpoint, true, 2)]
    [InlineData(2, false, false, false, true, 1, false, false, false, true, false, EditPath.ShiftingCheckpoint, true, 2)]
    [InlineData(2, false, false, false, false, 1, true, true, true, false, true, EditPath.LiveCellOp, false, null)]
    [InlineData(2, false, false, false, false, 64, false, false, false, true, false, EditPath.LiveCellOp, false, null)]
    [InlineData(2, false, false, false, false, 65, false, false, false, true, false, EditPath.ShiftingCheckpoint, true, 2)]
    [InlineData(2, false, false, false, false, 2, true, false, false, true, false, EditPath.ShiftingCheckpoint, true, 2)]
    [InlineData(2, false, false, false, false, 2, false, false, false, false, false, EditPath.ShiftingCheckpoint, true, 2)]
    [InlineData(3, false, false, false, false, 0, false, true, true, false, true, EditPath.ShiftingCheckpoint, true, 3)]
    [InlineData(3, false, false, false, false, 0, false, true, true, false, false, EditPath.NonShiftingCheckpoint, false, 3)]
    [InlineData(3, false, false, false, false, 0, false, true, false, false, false, EditPath.None, false, null)]
    public void Classify_picks_the_broadest_matching_path(
        int sheet, bool membership, bool tabs, bool shifted, bool spill, int cells, bool ambiguous, bool valueDirty,
        bool nonShifting, bool allowRect, bool path3Unsafe, EditPath path, bool shifts, int? scope)
    {
        // Traced rows: sheet membership or tab-order changes give a shifting checkpoint with no
        // scope, and shifted coordinates or spill/table changes give one scoped to the sheet. A
        // single cell goes live even when ambiguous and with rectangle writes off. Up to 64 cells
        // go live, but 65 force a shifting checkpoint. Two cells become a checkpoint if ambiguous
        // or if rectangle writes are off. With no cells, value-dirty plus non-shifting dirt is a
        // shifting checkpoint when path 3 is unsafe and a non-shifting checkpoint otherwise.
        // Value-dirty alone gives `None`.
        var o = new EditObservation(sheet, membership, tabs, shifted, spill, cells, ambiguous, valueDirty, nonShifting);
        var options = new ClassifierOptions { AllowRectangularValueWrites = allowRect, Path3UnsafeForValues = path3Unsafe };

        // The result is compared as a whole tuple, so the path, the shift flag and the scope must
        // all match.
        Assert.Equal((path, shifts, scope), EditClassifier.Classify(o, options));
    }

    [Theory]
    [InlineData(false, false, true)]
    [InlineData(true, false, false)]
    [InlineData(false, true, false)]
    [InlineData(true, true, false)]
    public void Pure_cell_commit_only_on_a_clean_workbook_and_journal_full_compaction_checkpoints_otherwise(
        bool path3Dirty, bool unsaved, bool pure)
    {
        // A pure cell commit is allowed only when neither flag is set, and compaction of a full
        // journal counts as a checkpoint in exactly the other three cases.
        Assert.Equal(pure, CommitFlags.IsPureCellCommitAllowed(path3Dirty, unsaved));
        Assert.Equal(!pure, CommitFlags.JournalFullCompactionIsCheckpoint(path3Dirty, unsaved));
    }

    [Theory]
    [InlineData(false, false, false, false, false, false)]
    [InlineData(true, false, false, false, false, true)]
    [InlineData(false, true, false, false, false, true)]
    [InlineData(false, false, true, false, false, true)]
    [InlineData(false, false, false, true, false, true)]
    [InlineData(false, false, false, false, true, true)]
    public void Any_dirty_flag_tab_change_or_retry_requires_a_shifting_checkpoint(
        bool path3, bool untracked, bool unsaved, bool tabs, bool retry, bool shifting)
    {
        // Each row sets a single input, so any one of the five is enough on its own. Only the
        // all-false row avoids a shifting checkpoint.
        Assert.Equal(shifting, CommitFlags.RequiresShiftingCheckpoint(path3, untracked, unsaved, tabs, retry));
    }

    [Theory]
    [InlineData(unchecked((int)0x800AC472), false, true)]
    [InlineData(unchecked((int)0x800A03EC), true, true)]
    [InlineData(unchecked((int)0x800A03EC), false, false)]
    [InlineData(unchecked((int)0x80004005), true, false)]
    public void Busy_hresults_are_transient_and_1004_only_while_Excel_is_busy(int hresult, bool busy, bool transient)
    {
        // 0x800AC472 is transient even when Excel is not busy. 0x800A03EC is transient only with
        // the busy flag set. 0x80004005 is never transient, even while busy.
        Assert.Equal(transient, ComApplyErrorClassifier.IsTransientEditBusy(hresult, busy));
    }

    [Theory]
    [InlineData("=A1", "General", "'=A1")]
    [InlineData("=A1", "@", "=A1")]
    [InlineData("A=1", "General", "A=1")]
    public void Text_that_looks_like_a_formula_is_escaped_once_unless_the_cell_is_text_formatted(
        string text, string format, string written)
    {
        // Only text beginning with "=" in a non-text format gets a single leading apostrophe. In a
        // "@" formatted cell it is written unchanged, and "A=1" is never touched.
        Assert.Equal(written, CellTextEscaper.FormatStringForValue2(text, format));
    }
}
