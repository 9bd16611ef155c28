// Stands in for an Excel worksheet (Microsoft.Office.Interop.Excel.Worksheet and _Worksheet).
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel;

/// <summary>The worksheet interface that carries Activate.</summary>
public interface _Worksheet
{
    void Activate();
}

/// <summary>One worksheet of an open workbook.</summary>
public class Worksheet : _Worksheet
{
    internal const int MaxRows = 1048576;
    internal const int MaxColumns = 16384;

    internal Worksheet(Workbook workbook, string name, CellStore store)
    {
        Workbook = workbook;
        Name = name;
        Store = store;
    }

    internal Workbook Workbook { get; }
    internal CellStore Store { get; }

    /// <summary>The workbook that holds the sheet.</summary>
    public object Parent => Workbook;

    public string Name { get; set; }

    /// <summary>The VBA code name; the file's code names are not read, so it is empty as for a sheet VBA never named.</summary>
    public string CodeName => string.Empty;

    /// <summary>Every cell of the sheet; index it as Cells[row, column].</summary>
    public Range Cells => new(this, new[] { new Area(1, 1, MaxRows, MaxColumns) });

    /// <summary>The range at an A1 address ("B3", "$A$1:C4", "A1:B2,D5"), or the box spanning two addresses or ranges.</summary>
    public Range get_Range(object Cell1, [Optional] object Cell2)
    {
        var first = Cell1 as Range ?? new Range(this, Area.ParseList((string)Cell1));
        if (Cell2 is null || Cell2 == Type.Missing) return first;
        var second = Cell2 as Range ?? new Range(this, Area.ParseList((string)Cell2));
        var a = first.AreaList[0];
        var b = second.AreaList[0];
        int top = Math.Min(a.Row, b.Row), left = Math.Min(a.Col, b.Col);
        int bottom = Math.Max(a.Row + a.Rows, b.Row + b.Rows), right = Math.Max(a.Col + a.Cols, b.Col + b.Cols);
        return new Range(this, new[] { new Area(top, left, bottom - top, right - left) });
    }

    public void Activate() => Workbook.Activate(this);
}
