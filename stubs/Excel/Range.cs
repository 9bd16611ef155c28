// Stands in for an Excel range (Microsoft.Office.Interop.Excel.Range and Areas).
using System.Globalization;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel;

/// <summary>A rectangle of cells: top-left row and column (1-based) and its size.</summary>
internal readonly struct Area
{
    public Area(int row, int col, int rows, int cols) => (Row, Col, Rows, Cols) = (row, col, rows, cols);

    public int Row { get; }
    public int Col { get; }
    public int Rows { get; }
    public int Cols { get; }

    public static List<Area> ParseList(string address) =>
        address.Split(',').Select(part => Parse(part.Trim())).ToList();

    private static Area Parse(string address)
    {
        var ends = address.Replace("$", "").Split(':');
        var (r1, c1) = ParseCell(ends[0]);
        var (r2, c2) = ends.Length > 1 ? ParseCell(ends[1]) : (r1, c1);
        return new Area(Math.Min(r1, r2), Math.Min(c1, c2), Math.Abs(r2 - r1) + 1, Math.Abs(c2 - c1) + 1);
    }

    private static (int Row, int Col) ParseCell(string cell)
    {
        var i = 0;
        var col = 0;
        while (i < cell.Length && char.IsLetter(cell[i])) col = col * 26 + (char.ToUpperInvariant(cell[i++]) - 'A' + 1);
        if (col == 0 || i == cell.Length) throw new COMException("invalid address " + cell, unchecked((int)0x800A03EC));
        return (int.Parse(cell.Substring(i), CultureInfo.InvariantCulture), col);
    }

    public static string ColumnName(int col)
    {
        var name = "";
        for (; col > 0; col = (col - 1) / 26) name = (char)('A' + (col - 1) % 26) + name;
        return name;
    }
}

/// <summary>
/// One or more rectangles of cells on a sheet. Writing Value2 or Formula2 is a cell edit: the workbook becomes
/// unsaved and SheetChange is raised (while events are enabled). There is no calculation engine: a formula cell
/// keeps the value it was loaded with, none when it was written here.
/// </summary>
public class Range
{
    private enum CountBy { Cells, Rows, Columns }

    private static readonly Dictionary<string, int> ErrorLiterals = new(StringComparer.OrdinalIgnoreCase)
    {
        ["#NULL!"] = 2000, ["#DIV/0!"] = 2007, ["#VALUE!"] = 2015, ["#REF!"] = 2023,
        ["#NAME?"] = 2029, ["#NUM!"] = 2036, ["#N/A"] = 2042,
    };

    private readonly CountBy _countBy;

    internal Range(Worksheet sheet, IReadOnlyList<Area> areas) : this(sheet, areas, CountBy.Cells) { }

    private Range(Worksheet sheet, IReadOnlyList<Area> areas, CountBy countBy)
    {
        Worksheet = sheet;
        AreaList = areas;
        _countBy = countBy;
    }

    internal IReadOnlyList<Area> AreaList { get; }

    public Worksheet Worksheet { get; }

    public int Row => AreaList[0].Row;
    public int Column => AreaList[0].Col;

    /// <summary>Cells, or rows / columns of the first area for <see cref="Rows"/> / <see cref="Columns"/>.</summary>
    public int Count => _countBy switch
    {
        CountBy.Rows => AreaList[0].Rows,
        CountBy.Columns => AreaList[0].Cols,
        _ => (int)Math.Min(int.MaxValue, AreaList.Sum(a => (long)a.Rows * a.Cols)),
    };

    public Areas Areas => new(this);
    public Range Rows => new(Worksheet, AreaList, CountBy.Rows);
    public Range Columns => new(Worksheet, AreaList, CountBy.Columns);

    /// <summary>The cell at a 1-based offset from the top-left cell of the range.</summary>
    public Range this[object RowIndex, object ColumnIndex] => new(Worksheet, new[]
    {
        new Area(Row + Convert.ToInt32(RowIndex) - 1, Column + Convert.ToInt32(ColumnIndex) - 1, 1, 1),
    });

    private IEnumerable<(int Row, int Col)> Coordinates() =>
        AreaList.SelectMany(a => Enumerable.Range(a.Row, a.Rows).SelectMany(r => Enumerable.Range(a.Col, a.Cols).Select(c => (r, c))));

    private bool IsSingleCell => AreaList.Count == 1 && AreaList[0].Rows == 1 && AreaList[0].Cols == 1;

    /// <summary>
    /// One cell: its value (double, string, bool, an int error code, or null). More cells: a 1-based object[,] of
    /// the first area. Setting it enters the value in every cell (an object[,] cell by cell), parsed as typed input.
    /// </summary>
    public object Value2
    {
        get => IsSingleCell ? Worksheet.Store.Get(Row, Column).Value : Grid(d => d.Value);
        set => Edit(value, (row, col, v) => Enter(row, col, v));
    }

    /// <summary>The formula of a cell, or its value as text when it holds none ("" for an empty cell).</summary>
    public object Formula2
    {
        get => IsSingleCell ? FormulaOf(Worksheet.Store.Get(Row, Column)) : Grid(FormulaOf);
        set => Edit(value, (row, col, v) => Enter(row, col, v));
    }

    /// <summary>The shared number format, or null when the cells' formats differ.</summary>
    public object NumberFormat
    {
        get => Same(d => d.NumberFormat);
        set
        {
            foreach (var (row, col) in Coordinates()) Worksheet.Store.GetForWrite(row, col).NumberFormat = (string)value!;
            Worksheet.Workbook.Saved = false;
        }
    }

    /// <summary>True or false when all cells agree, null when some hold formulas and others do not.</summary>
    public object HasFormula => Same(d => (object)(d.Formula is not null));

    public string get_Address([Optional] object RowAbsolute, [Optional] object ColumnAbsolute,
        [Optional] XlReferenceStyle ReferenceStyle, [Optional] object External, [Optional] object RelativeTo)
    {
        bool rowAbs = RowAbsolute is not false, colAbs = ColumnAbsolute is not false;
        string Cell(int r, int c) => ReferenceStyle == XlReferenceStyle.xlR1C1
            ? $"R{r}C{c}"
            : (colAbs ? "$" : "") + Area.ColumnName(c) + (rowAbs ? "$" : "") + r.ToString(CultureInfo.InvariantCulture);
        return string.Join(",", AreaList.Select(a => a.Rows == 1 && a.Cols == 1
            ? Cell(a.Row, a.Col)
            : Cell(a.Row, a.Col) + ":" + Cell(a.Row + a.Rows - 1, a.Col + a.Cols - 1)));
    }

    /// <summary>Activates the sheet and makes this range the window's selection.</summary>
    public object Select()
    {
        Worksheet.Activate();
        Worksheet.Workbook.Windows[1].Selection = this;
        return true;
    }

    private static object FormulaOf(CellData d) =>
        d.Formula ?? (d.Value is double n ? n.ToString("R", CultureInfo.InvariantCulture) : d.Value?.ToString() ?? "");

    private object[,] Grid(Func<CellData, object> read)
    {
        var a = AreaList[0];
        var grid = (object[,])Array.CreateInstance(typeof(object), new[] { a.Rows, a.Cols }, new[] { 1, 1 });
        for (var r = 0; r < a.Rows; r++)
            for (var c = 0; c < a.Cols; c++)
                grid[r + 1, c + 1] = read(Worksheet.Store.Get(a.Row + r, a.Col + c))!;
        return grid;
    }

    private object Same(Func<CellData, object> read)
    {
        var values = Coordinates().Take(1_000_000).Select(rc => read(Worksheet.Store.Get(rc.Row, rc.Col))).Distinct().ToList();
        return values.Count == 1 ? values[0] : null;
    }

    private void Edit(object value, Action<int, int, object> write)
    {
        var a = AreaList[0];
        foreach (var (row, col) in Coordinates())
            write(row, col, value is object[,] grid ? grid[grid.GetLowerBound(0) + row - a.Row, grid.GetLowerBound(1) + col - a.Col] : value);
        Worksheet.Workbook.Saved = false;
        Worksheet.Workbook.Application.RaiseSheetChange(Worksheet, this);
    }

    /// <summary>Enters a value as Excel takes typed input: '=' starts a formula, a leading apostrophe keeps text as
    /// text, numbers, TRUE/FALSE and error literals are recognised unless the cell is formatted as text ("@").</summary>
    private void Enter(int row, int col, object value)
    {
        var cell = Worksheet.Store.GetForWrite(row, col);
        cell.Formula = null;
        if (value is not string text)
        {
            cell.Value = value is null or double or bool ? value
                : value is int error && error < 0 ? value
                : Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return;
        }

        if (cell.NumberFormat == "@") cell.Value = text;
        else if (text.StartsWith("'", StringComparison.Ordinal)) cell.Value = text.Substring(1);
        else if (text.StartsWith("=", StringComparison.Ordinal) && text.Length > 1) { cell.Formula = text; cell.Value = null; }
        else if (text.Length == 0) cell.Value = null;
        else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) cell.Value = number;
        else if (bool.TryParse(text, out var flag)) cell.Value = flag;
        else if (ErrorLiterals.TryGetValue(text, out var code)) cell.Value = WorkbookFile.ErrorValue2(code);
        else cell.Value = text;
    }
}

/// <summary>The rectangles of a range.</summary>
public class Areas
{
    private readonly Range _range;

    internal Areas(Range range) => _range = range;

    public int Count => _range.AreaList.Count;
}
