using ZallaVan.Protocol;

namespace ZallaVan.AddIn;

/// <summary>
/// Turns pending per-cell edit ops into rectangular patch ranges for bulk flush.
/// Cells changed by several ops in the same window collapse to their last (highest-seq) value.
/// </summary>
public static class RangeCoalescer
{
    /// <summary>Merge ops (any order) into contiguous per-sheet rectangles.</summary>
    public static IReadOnlyList<CellRange> Coalesce(IEnumerable<CellEditOp> ops)
    {
        // Per sheet and cell: the value from the latest op.
        var bySheet = new SortedDictionary<int, Dictionary<(int Row, int Col), CellUpdate>>();
        // OrderBy is stable, so for ops with equal Seq a later op in the input still overwrites an
        // earlier one for the same cell.
        foreach (CellEditOp op in ops.OrderBy(o => o.Seq))
        {
            if (!bySheet.TryGetValue(op.SheetIndex, out var cells))
                bySheet[op.SheetIndex] = cells = new Dictionary<(int, int), CellUpdate>();
            foreach (CellUpdate u in op.Updates)
                cells[(u.Row, u.Col)] = u;
        }

        var ranges = new List<CellRange>();
        // SortedDictionary yields sheets in ascending index order. Empty input gives an empty
        // list.
        foreach ((int sheetIndex, Dictionary<(int Row, int Col), CellUpdate> cells) in bySheet)
        {
            // Maximal horizontal runs per row first (contiguous columns)...
            var runs = new List<(int Row, int Col, int Width, List<CellUpdate> Cells)>();
            foreach (var byRow in cells.Values.OrderBy(c => c.Row).ThenBy(c => c.Col).GroupBy(c => c.Row))
            {
                var rowCells = byRow.OrderBy(c => c.Col).ToList();
                int start = 0;
                // The loop runs to Count so the last run in each row is closed too.
                for (int i = 1; i <= rowCells.Count; i++)
                {
                    if (i == rowCells.Count || rowCells[i].Col != rowCells[i - 1].Col + 1)
                    {
                        runs.Add((byRow.Key, rowCells[start].Col, i - start, rowCells.GetRange(start, i - start)));
                        start = i;
                    }
                }
            }

            // ...then merge vertically aligned runs of equal width into rectangles.
            var current = new List<(int Row, int Col, int Width, List<CellUpdate> Cells)>();
            foreach (var run in runs)
            {
                if (current.Count > 0)
                {
                    var prev = current[^1];
                    // A run joins only the run directly before it in row-then-column order. It
                    // must be on the next row, start at the same column and have the same width.
                    if (run.Row == prev.Row + 1 && run.Col == prev.Col && run.Width == prev.Width)
                    {
                        current.Add(run);
                        continue;
                    }
                    Flush(ranges, sheetIndex, current);
                    current = new List<(int Row, int Col, int Width, List<CellUpdate> Cells)>();
                }
                current.Add(run);
            }
            // This closes the final rectangle of the sheet. Flush ignores an empty group.
            Flush(ranges, sheetIndex, current);
        }

        return ranges;
    }

    private static void Flush(List<CellRange> ranges, int sheetIndex,
        List<(int Row, int Col, int Width, List<CellUpdate> Cells)> runs)
    {
        if (runs.Count == 0) return;
        int width = runs[0].Width;
        var cells = new List<CellUpdate>(runs.Sum(r => r.Cells.Count));
        foreach (var run in runs)
            cells.AddRange(run.Cells);
        // Height spans the first to the last run, e.g. rows 4..6 give 3. Cells stay row-major,
        // left to right.
        ranges.Add(new CellRange(
            sheetIndex,
            runs[0].Row,
            runs[0].Col,
            runs[^1].Row - runs[0].Row + 1,
            width,
            cells));
    }
}
