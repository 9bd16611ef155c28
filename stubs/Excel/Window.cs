// Stands in for Excel's workbook windows (Microsoft.Office.Interop.Excel.Window and Windows).

namespace Microsoft.Office.Interop.Excel;

/// <summary>The window showing a workbook: caption, scroll position, zoom and selection.</summary>
public class Window
{
    private readonly Workbook _workbook;

    internal Window(Workbook workbook)
    {
        _workbook = workbook;
        Caption = workbook.Name;
    }

    public object Caption { get; set; }
    public int ScrollRow { get; set; } = 1;
    public int ScrollColumn { get; set; } = 1;
    public object Zoom { get; set; } = 100.0;

    internal Range Selection { get; set; }

    /// <summary>The selected cells; A1 of the active sheet until something is selected.</summary>
    public Range RangeSelection => Selection ?? ((Worksheet)_workbook.ActiveSheet).get_Range("A1");
}

/// <summary>The windows of a workbook (one here).</summary>
public class Windows
{
    private readonly List<Window> _windows;

    internal Windows(params Window[] windows) => _windows = windows.ToList();

    public int Count => _windows.Count;

    /// <summary>1-based.</summary>
    public Window this[object Index] => _windows[Convert.ToInt32(Index) - 1];
}
