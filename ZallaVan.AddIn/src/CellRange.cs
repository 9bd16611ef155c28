using ZallaVan.Protocol;

namespace ZallaVan.AddIn;

/// <summary>
/// A rectangle of cell updates on one sheet, as <see cref="RangeCoalescer"/> builds it: top-left
/// row and column (1-based), its height and width, and the updates row-major, left to right.
/// </summary>
public sealed record CellRange(
    int SheetIndex,
    int Row,
    int Col,
    int RowCount,
    int ColCount,
    IReadOnlyList<CellUpdate> Cells);
