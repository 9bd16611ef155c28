using ZallaVan.Protocol;
using ExcelMs = Microsoft.Office.Interop.Excel;

namespace ZallaVan.AddIn;

public sealed record EditObservation(
    int CellCount,                 bool AmbiguousWithStructural,
    bool SpillOrTableDimensionChanged, bool SheetMembershipChanged,
    bool TabOrderChanged,          bool CoordinatesShifted,
    bool ValueDirty,               bool NonShiftingDirty,
    int SheetIndex)
{
    /// <summary>
    /// A single-cell edit on the given sheet, with every structural and dirty flag false.
    /// </summary>
    public static EditObservation SingleCell(int sheetIndex) => new(1, false, false, false, false, false, false, false, sheetIndex);
}

/// <summary>
/// By default rectangular value writes are off and broadening is capped at 500 cells.
/// </summary>
public sealed record ClassifierOptions(
    bool AllowRectangularValueWrites = false,
    int MaxBroadenedCells = 500,
    bool Path3UnsafeForValues = false);
