using ZallaVan.Protocol;

namespace ZallaVan.Service;

/// <summary>
/// Non-shifting proof: sheet count and sheetId order unchanged, and no
/// worksheet <dimension ref> grows outside the pre-apply sheet's expected
/// bounding box (its original dimension grown by the given edits — so a
/// SetValues that grows a dimension within those bounds never aborts; a
/// genuine InsertRows/DeleteColumns grows far outside it).
/// </summary>
public static class NonShiftingCheckpointValidator
{
    /// <returns>null when the checkpoint is proven non-shifting; otherwise a
    /// reason string.</returns>
    public static string? Validate(
        WorkbookShape staged,
        WorkbookShape canonical,
        IReadOnlyList<ZallaVan.Protocol.CellEditOp> ops)
    {
        if (staged.SheetCount != canonical.SheetCount)
            return $"Worksheet count changed ({canonical.SheetCount} -> {staged.SheetCount}).";
        // The counts are already equal here, so walking the canonical count keeps both lists in
        // step.
        for (int i = 0; i < canonical.SheetCount; i++)
        {
            if (staged.OrderedSheetIds[i] != canonical.OrderedSheetIds[i])
                return $"Worksheet sheetId order changed at position {i + 1}.";
        }

        // Expected growth envelope per sheet: the pre-apply dimension grown by
        // this batch's own edit bounds. Any growth past that envelope is unexplained.
        var expectedBoxes = BuildExpectedBoxes(canonical, ops);
        foreach (var dim in staged.Dimensions)
        {
            // A sheet with no dimension element is not checked.
            if (dim.Ref is null) continue; // Absent dimension element: nothing to check.
            var bounds = dim.TryParseBounds();
            if (bounds is null) return $"Unparseable <dimension ref=\"{dim.Ref}\"/> on sheet {dim.SheetId}.";
            // A staged dimension on a sheet that had neither a dimension nor any edits has no
            // envelope and aborts.
            if (!expectedBoxes.TryGetValue(dim.SheetId, out var expected))
                return $"Unexpected <dimension ref=\"{dim.Ref}\"/> on sheet {dim.SheetId}: no expected bounding box.";
            // For example, canonical A1:C10 plus an edit at row 12, column 2 gives an envelope
            // that includes row 12. A staged A1:C12 passes, and A1:D12 fails.
            if (!expected.Contains(bounds))
                return $"<dimension ref=\"{dim.Ref}\"/> on sheet {dim.SheetId} grew outside the expected bounding box.";
        }
        return null;
    }

    /// <summary>Per-sheet envelope = the CANONICAL (pre-apply) worksheet
    /// <dimension> grown by the cells the given edits touch.</summary>
    private static Dictionary<long, CellBounds> BuildExpectedBoxes(
        WorkbookShape canonical,
        IReadOnlyList<ZallaVan.Protocol.CellEditOp> ops)
    {
        var boxes = new Dictionary<long, CellBounds>();
        foreach (var dim in canonical.Dimensions)
        {
            var parsed = dim.TryParseBounds();
            // An unparseable canonical dimension is dropped, so that sheet's envelope comes only
            // from its edits.
            if (parsed is not null) boxes[dim.SheetId] = parsed;
        }
        foreach (var op in ops)
        {
            // SheetIndex is 1-based into the canonical order; an out-of-range index maps to 0.
            long sheetId = op.SheetIndex >= 1 && op.SheetIndex <= canonical.OrderedSheetIds.Count
                ? canonical.OrderedSheetIds[op.SheetIndex - 1]
                : 0L;
            // Edits on an unresolvable sheet add no envelope.
            if (sheetId == 0L) continue;
            // A sheet with no prior box starts with the single cell of its first edit.
            foreach (var update in op.Updates)
                boxes[sheetId] = boxes.TryGetValue(sheetId, out var box)
                    ? box.ExpandTo(update.Row, update.Col)
                    : new CellBounds(update.Row, update.Col, update.Row, update.Col);
        }
        return boxes;
    }
}
