// Stands in for Excel's Workbooks collection (Microsoft.Office.Interop.Excel.Workbooks).
using System.Collections;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel;

/// <summary>The open workbooks, in the order they were opened.</summary>
public class Workbooks : IEnumerable
{
    private readonly Application _app;
    private readonly List<Workbook> _open = new();

    internal Workbooks(Application app) => _app = app;

    public int Count => _open.Count;

    /// <summary>
    /// Opens an .xlsx file, or returns the workbook already open under that full name. Raises WorkbookOpen, then
    /// WorkbookActivate, and lists the file in RecentFiles. The optional arguments are accepted and ignored.
    /// </summary>
    public Workbook Open(string Filename,
        [Optional] object UpdateLinks, [Optional] object ReadOnly, [Optional] object Format, [Optional] object Password,
        [Optional] object WriteResPassword, [Optional] object IgnoreReadOnlyRecommended, [Optional] object Origin,
        [Optional] object Delimiter, [Optional] object Editable, [Optional] object Notify, [Optional] object Converter,
        [Optional] object AddToMru, [Optional] object Local, [Optional] object CorruptLoad)
    {
        var fullName = Workbook.FullNameOf(Filename);
        var already = _open.FirstOrDefault(wb => string.Equals(wb.FullName, fullName, StringComparison.OrdinalIgnoreCase));
        if (already is not null) return already;

        var wb = new Workbook(_app, fullName);
        _open.Add(wb);
        _app.RecentFiles.Add(fullName);
        _app.RaiseWorkbookOpen(wb);
        _app.RaiseWorkbookActivate(wb);
        return wb;
    }

    internal void Remove(Workbook wb) => _open.Remove(wb);

    public IEnumerator GetEnumerator() => _open.ToList().GetEnumerator();
}
