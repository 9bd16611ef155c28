using System;

namespace ZallaVan.AddIn;

public readonly record struct EditObservation(
    int SheetIndex,
    bool SheetMembershipChanged,
    bool TabOrderChanged,
    bool CoordinatesShifted,
    bool SpillOrTableDimensionChanged,
    int  CellCount,
    bool AmbiguousWithStructural,
    bool ValueDirty,
    bool NonShiftingDirty);

public sealed class ClassifierOptions
{
    /// <summary>
    /// False while the rectangular send path may rewrite array/spill ranges
    /// (e.g. Excel's CSE tagging). Multi-cell edits then force a checkpoint.
    /// </summary>
    public bool AllowRectangularValueWrites { get; set; } = false;
    public int  MaxBroadenedCells { get; set; } = 64;

    /// <summary>
    /// Once any array/spill value lands through the A1 accumulator, value-dirty
    /// edits without tracked cells must checkpoint until a capture rebuilds
    /// per-cell coverage after the event.
    /// </summary>
    public bool Path3UnsafeForValues { get; set; } = false;
}

/// <summary>Chooses how an observed edit is published.</summary>
public static class EditClassifier
{
    /// <summary>
    /// The tuple is (path, whether the checkpoint may shift coordinates, sheet to scope it to); a
    /// null sheet means workbook-wide. Checks run from broadest to narrowest, so the first match
    /// wins.
    /// </summary>
    public static (EditPath, bool, int?) Classify(EditObservation o, ClassifierOptions options)
    {
        // Adding, removing or reordering sheets moves every sheet index, so no single sheet can
        // scope the checkpoint.
        if (o.SheetMembershipChanged || o.TabOrderChanged)
            return (EditPath.ShiftingCheckpoint, true, null);
        if (o.CoordinatesShifted || o.SpillOrTableDimensionChanged)
            return (EditPath.ShiftingCheckpoint, true, o.SheetIndex);
        // Only counts above one are gated by the options; zero cells falls through to the
        // dirty-flag checks below.
        if (o.CellCount == 1)
            return (EditPath.LiveCellOp, false, null);
        if (o.CellCount > 1)
        {
            // All three conditions must hold; for example, 65 cells with the default cap of 64
            // checkpoints even when rectangular writes are allowed.
            if (options.AllowRectangularValueWrites && !o.AmbiguousWithStructural
                && o.CellCount <= options.MaxBroadenedCells)
                return (EditPath.LiveCellOp, false, null);
            return (EditPath.ShiftingCheckpoint, true, o.SheetIndex);
        }
        // Reached only when no tracked cells were seen, which is the case Path3UnsafeForValues
        // describes.
        if (o.ValueDirty && options.Path3UnsafeForValues)
            return (EditPath.ShiftingCheckpoint, true, o.SheetIndex);
        if (o.NonShiftingDirty)
            return (EditPath.NonShiftingCheckpoint, false, o.SheetIndex);
        return (EditPath.None, false, null);
    }
}

/// <summary>Busy logic must not pick the wrong owner of a value edit.</summary>
public static class CommitFlags
{
    /// <summary>Only pure cell ops publish live; every dirty flag must checkpoint first.</summary>
    public static bool IsPureCellCommitAllowed(bool path3Dirty, bool workbookUnsaved)
    {
        // Either dirty flag blocks a live publish, even for a single-cell edit.
        return !(path3Dirty || workbookUnsaved);
    }

    /// <summary>
    /// Defined as the exact inverse of the pure-commit check, so the two can never both be true or
    /// both be false.
    /// </summary>
    public static bool JournalFullCompactionIsCheckpoint(bool path3Dirty, bool workbookUnsaved)
    {
        return !IsPureCellCommitAllowed(path3Dirty, workbookUnsaved);
    }

    public static bool RequiresShiftingCheckpoint(
        bool path3Dirty, bool hasUntrackedDirty, bool workbookUnsaved,
        bool tabsChanged, bool forceShiftsOnRetry)
    {
        return path3Dirty || hasUntrackedDirty || workbookUnsaved
            || tabsChanged || forceShiftsOnRetry;
    }
}

/// <summary>
/// VBA/Application busy returns fail the attempt, not the gesture:
/// callers reschedule on transient results, and only non-transient failures
/// capture for late judgment.
/// </summary>
public static class ComApplyErrorClassifier
{
    /// <summary>
    /// unchecked keeps the HRESULT bit pattern as a negative int, so it compares equal to
    /// COMException.HResult.
    /// </summary>
    public const int HResultVbaIgnoreBusy = unchecked((int)0x800AC472);
    public const int HResultExcelRuntime1004 = unchecked((int)0x800A03EC);

    /// <summary>
    /// True when the failure is Excel's busy family: 0x800AC472
    /// unconditionally, and 0x800A03EC (runtime error 1004) only while Excel
    /// reports itself busy or modal.
    /// </summary>
    public static bool IsTransientEditBusy(int hresult, bool excelBusyOrModal)
    {
        if (hresult == HResultVbaIgnoreBusy) return true;
        // 1004 is Excel's generic runtime error, so it counts as transient only when busy or modal
        // state explains it.
        if (hresult == HResultExcelRuntime1004) return excelBusyOrModal;
        return false;
    }
}

/// <summary>
/// A literal string starting with '=' is written with one leading apostrophe
/// unless the cell is text-formatted ("@"), so Excel keeps it as text instead
/// of parsing a formula. The DTO keeps the original string; the escape is
/// applied exactly once, on the actual write.
/// </summary>
public static class CellTextEscaper
{
    public static string FormatStringForValue2(string text, string numberFormat)
    {
        // The comparison is ordinal, so only the exact format "@" suppresses the apostrophe.
        // Example: "=A1" becomes "'=A1" under "General" and stays "=A1" under "@".
        if (text.StartsWith('=') && !string.Equals(numberFormat, "@", System.StringComparison.Ordinal))
            return "'" + text;
        return text;
    }
}
