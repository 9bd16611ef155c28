/*
 * Describes one change to a cell at a 1-based row and column, with an optional formula, value and
 * number format, and checks it against the Excel grid limits before use.
 */
namespace ZallaVan.Protocol;

[Serializable]
public sealed record CellUpdate(
    int Row,
    int Col,
    string? Formula2 = null,
    CellValue? Value = null,
    string? NumberFormat = null)
{
    public bool IsValid(out string? error)
    {
        // Both ends of the range are inclusive, so row 1 and MaxRows pass while 0 fails.
        if (Row < 1 || Row > ExcelBounds.MaxRows)
        {
            error = $"Row {Row} is outside Excel bounds 1..{ExcelBounds.MaxRows}.";
            return false;
        }

        if (Col < 1 || Col > ExcelBounds.MaxColumns)
        {
            error = $"Column {Col} is outside Excel bounds 1..{ExcelBounds.MaxColumns}.";
            return false;
        }

        // A null Formula2 means no formula is set; only a present but blank one fails, so "" and "
        // " are rejected.
        if (Formula2 is not null && string.IsNullOrWhiteSpace(Formula2))
        {
            error = "Formula2 cannot be empty or whitespace when present.";
            return false;
        }

        // CellValue.IsValid fills error itself, so its message is passed on unchanged.
        if (Value is not null && !Value.IsValid(out error))
        {
            return false;
        }

        error = null;
        return true;
    }
}
