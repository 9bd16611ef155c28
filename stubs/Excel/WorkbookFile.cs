// Stands in for Excel's own .xlsx reading and writing: the file format is handed to ClosedXML.
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel;

/// <summary>What one cell holds: a value as Value2 gives it, a formula (with its leading '=') and a number format.</summary>
internal sealed class CellData
{
    public object Value;
    public string Formula;
    public string NumberFormat = "General";
}

/// <summary>The cells of one sheet, by (row, column), with the cells written since the file was loaded.</summary>
internal sealed class CellStore
{
    public readonly Dictionary<(int Row, int Col), CellData> Cells = new();
    public readonly HashSet<(int Row, int Col)> Changed = new();

    public CellData Get(int row, int col) =>
        Cells.TryGetValue((row, col), out var cell) ? cell : new CellData();

    public CellData GetForWrite(int row, int col)
    {
        Changed.Add((row, col));
        if (!Cells.TryGetValue((row, col), out var cell)) Cells[(row, col)] = cell = new CellData();
        return cell;
    }
}

/// <summary>An .xlsx file loaded with ClosedXML; cell writes are copied into it when it is saved.</summary>
internal sealed class WorkbookFile
{
    private readonly XLWorkbook _xl;

    private WorkbookFile(XLWorkbook xl, List<string> sheetNames, List<CellStore> cells)
    {
        _xl = xl;
        SheetNames = sheetNames;
        Cells = cells;
    }

    public List<string> SheetNames { get; }
    public List<CellStore> Cells { get; }

    public static WorkbookFile Load(string path)
    {
        // ClosedXML reads unchanged parts from its source again when saving, so it gets a copy of the bytes
        // that stays open, and the file is not held open.
        var bytes = new MemoryStream();
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            stream.CopyTo(bytes);
        bytes.Position = 0;
        var xl = new XLWorkbook(bytes);
        var names = new List<string>();
        var stores = new List<CellStore>();
        foreach (var ws in xl.Worksheets.OrderBy(w => w.Position))
        {
            names.Add(ws.Name);
            var store = new CellStore();
            foreach (var c in ws.CellsUsed(XLCellsUsedOptions.All))
            {
                store.Cells[(c.Address.RowNumber, c.Address.ColumnNumber)] = new CellData
                {
                    Formula = c.HasFormula ? "=" + c.FormulaA1 : null,
                    Value = ToValue2(c.HasFormula ? c.CachedValue : c.Value),
                    NumberFormat = FormatOf(c.Style.NumberFormat),
                };
            }
            stores.Add(store);
        }
        return new WorkbookFile(xl, names, stores);
    }

    public void Save(string path, IReadOnlyList<string> sheetNames)
    {
        var sheets = _xl.Worksheets.OrderBy(w => w.Position).ToList();
        for (var i = 0; i < sheets.Count; i++)
        {
            var ws = sheets[i];
            if (ws.Name != sheetNames[i]) ws.Name = sheetNames[i];
            var store = Cells[i];
            foreach (var key in store.Changed)
            {
                var data = store.Get(key.Row, key.Col);
                var c = ws.Cell(key.Row, key.Col);
                c.Style.NumberFormat.Format = data.NumberFormat;
                if (data.Formula is { } formula) c.FormulaA1 = formula.Substring(1);
                else c.Value = ToXl(data.Value);
            }
            store.Changed.Clear();
        }
        using var output = new MemoryStream();
        _xl.SaveAs(output);
        File.WriteAllBytes(path, output.ToArray());
    }

    /// <summary>Excel's Value2 for an error cell: the COM error code 0x800A0000 + xlErr number, as an int.</summary>
    internal static readonly Dictionary<XLError, int> ErrorNumbers = new()
    {
        [XLError.NullValue] = 2000,
        [XLError.DivisionByZero] = 2007,
        [XLError.IncompatibleValue] = 2015,
        [XLError.CellReference] = 2023,
        [XLError.NameNotRecognized] = 2029,
        [XLError.NumberInvalid] = 2036,
        [XLError.NoValueAvailable] = 2042,
    };

    internal static int ErrorValue2(int xlErr) => unchecked((int)0x800A0000) | xlErr;

    private static object ToValue2(XLCellValue v) => v.Type switch
    {
        XLDataType.Blank => null,
        XLDataType.Boolean => v.GetBoolean(),
        XLDataType.Number => v.GetNumber(),
        XLDataType.Text => v.GetText(),
        XLDataType.Error => ErrorValue2(ErrorNumbers[v.GetError()]),
        XLDataType.DateTime => v.GetDateTime().ToOADate(),
        XLDataType.TimeSpan => v.GetTimeSpan().TotalDays,
        _ => null,
    };

    private static XLCellValue ToXl(object value) => value switch
    {
        null => Blank.Value,
        double d => d,
        bool b => b,
        string s => s,
        int code when code < 0 => ErrorNumbers.First(e => ErrorValue2(e.Value) == code).Key,
        _ => Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture),
    };

    private static string FormatOf(IXLNumberFormat format)
    {
        if (!string.IsNullOrEmpty(format.Format)) return format.Format;
        return format.NumberFormatId == 49 ? "@" : "General";
    }
}
