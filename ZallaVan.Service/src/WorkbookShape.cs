using System.Globalization;

namespace ZallaVan.Service;

/// <summary>
/// Raised when a workbook package fails structural validation.
/// </summary>
public sealed class WorkbookValidationException : Exception
{
    public WorkbookValidationException(string message) : base(message) { }
}

/// <summary>
/// Worksheet bounds parsed from a <c>dimension</c> ref. 1-based rows and
/// columns. A dimension ref addresses a contiguous rectangle.
/// </summary>
public sealed record CellBounds(int MinRow, int MinCol, int MaxRow, int MaxCol)
{
    /// <summary>
    /// Both bounds are inclusive; a rectangle contains itself.
    /// </summary>
    public bool Contains(CellBounds other) =>
        other.MinRow >= MinRow && other.MinCol >= MinCol
        && other.MaxRow <= MaxRow && other.MaxCol <= MaxCol;

    /// <summary>
    /// Returns a new rectangle that is widened to include the given cell; the original stays
    /// unchanged.
    /// </summary>
    public CellBounds ExpandTo(int row, int col) => new(
        Math.Min(MinRow, row), Math.Min(MinCol, col),
        Math.Max(MaxRow, row), Math.Max(MaxCol, col));
}

/// <summary>
/// One sheet's identity triple plus its declared <c>dimension</c> bounds.
/// <see cref="Ref"/> is null where the dimension element is absent entirely,
/// which Excel still accepts; a null Ref contributes nothing to containment
/// and is never treated as corrupt.
/// </summary>
public sealed record SheetDimension(string PartName, long SheetId, string? Ref)
{
    /// <summary>
    /// A Ref that is present but unparseable also yields null.
    /// </summary>
    public CellBounds? TryParseBounds() => Ref is null ? null : CellRefParser.TryParse(Ref);
}

public sealed record WorkbookShape(
    int SheetCount,
    IReadOnlyList<long> OrderedSheetIds,
    IReadOnlyList<SheetDimension> Dimensions);

public interface IWorkbookInspector
{
    WorkbookShape Inspect(string workbookPath);
}

public static class CellRefParser
{
    /// <summary>
    /// Parses A1, AA1 or A1:D9. Each side must carry both column letters and
    /// a row number. Returns null for anything unparseable.
    /// </summary>
    public static CellBounds? TryParse(string reference)
    {
        string text = reference.Trim().ToUpperInvariant();
        int colon = text.IndexOf(':');
        string first = colon < 0 ? text : text[..colon];
        string second = colon < 0 ? first : text[(colon + 1)..];

        if (!TryParseCell(first, out int r1, out int c1)) return null;
        if (!TryParseCell(second, out int r2, out int c2)) return null;
        // Reversed corners are normalised: "D9:A1" gives the same bounds as "A1:D9", which is rows
        // 1-9 and columns 1-4.
        return new CellBounds(Math.Min(r1, r2), Math.Min(c1, c2), Math.Max(r1, r2), Math.Max(c1, c2));
    }

    private static bool TryParseCell(string cell, out int row, out int col)
    {
        row = 0;
        col = 0;
        int i = 0;
        while (i < cell.Length && char.IsAsciiLetter(cell[i]))
        {
            // Base-26 letters with no zero digit: A=1, Z=26, AA=27, AZ=52.
            col = col * 26 + (char.ToUpperInvariant(cell[i]) - 'A' + 1);
            i++;
        }
        // Rejects cells that are only digits or only letters.
        if (i == 0 || i == cell.Length) return false;
        // NumberStyles.None accepts bare digits only, so signs and spaces fail, and a row past
        // int.MaxValue fails as well.
        return int.TryParse(cell[i..], NumberStyles.None, CultureInfo.InvariantCulture, out row) && row >= 1 && col >= 1;
    }
}
