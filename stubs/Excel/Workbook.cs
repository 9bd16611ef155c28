// Stands in for an Excel workbook (Microsoft.Office.Interop.Excel.Workbook), kept in a real .xlsx file.
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel;

/// <summary>
/// An open workbook: its sheets and cells are read from the .xlsx file when it opens and written back by
/// <see cref="Save"/>, <see cref="SaveCopyAs"/> and <see cref="Close"/> with SaveChanges.
/// </summary>
public class Workbook
{
    private readonly WorkbookFile _file;
    private object _activeSheet;

    internal Workbook(Application app, string fullName)
    {
        Application = app;
        FullName = fullName;
        _file = WorkbookFile.Load(fullName);
        Worksheets = new Sheets(_file.SheetNames.Select((name, i) => new Worksheet(this, name, _file.Cells[i])));
        _activeSheet = Worksheets[1];
        Windows = new Windows(new Window(this));
    }

    public Application Application { get; }

    /// <summary>The path the workbook was opened from; a UNC or drive path is kept as given.</summary>
    public string FullName { get; }
    public string Name => System.IO.Path.GetFileName(FullName.Replace('\\', '/'));

    /// <summary>False once a cell has been written since the last save.</summary>
    public bool Saved { get; set; } = true;

    public Sheets Worksheets { get; }
    public object ActiveSheet => _activeSheet;
    public Windows Windows { get; }

    internal void Activate(Worksheet sheet) => _activeSheet = sheet;

    /// <summary>A save asked for by the user: raises WorkbookBeforeSave and writes the file unless it was cancelled.</summary>
    public void Save()
    {
        if (Application.RaiseWorkbookBeforeSave(this, false)) return;
        _file.Save(FullName, Worksheets.Cast<Worksheet>().Select(ws => ws.Name).ToList());
        Saved = true;
    }

    /// <summary>Writes the workbook as it is to another file; it stays open under its own name and keeps its Saved state.</summary>
    public void SaveCopyAs(object Filename)
    {
        _file.Save((string)Filename, Worksheets.Cast<Worksheet>().Select(ws => ws.Name).ToList());
    }

    /// <summary>
    /// Raises WorkbookBeforeClose; unless it was cancelled, saves when SaveChanges is true (to Filename when given)
    /// and closes the workbook. Unsaved changes are dropped otherwise: there is no user here to ask.
    /// </summary>
    public void Close([Optional] object SaveChanges, [Optional] object Filename, [Optional] object RouteWorkbook)
    {
        if (!Application.Workbooks.Cast<Workbook>().Contains(this)) return;
        if (Application.RaiseWorkbookBeforeClose(this)) return;
        if (SaveChanges is true)
        {
            if (Filename is string other) SaveCopyAs(other);
            else Save();
        }
        Application.Workbooks.Remove(this);
    }

    internal static string FullNameOf(string path)
    {
        // A UNC path (\\server\share\...) or drive path is kept as Excel shows it; a relative one is made absolute.
        if (path.StartsWith(@"\\", StringComparison.Ordinal) || (path.Length > 1 && path[1] == ':')
            || System.IO.Path.IsPathRooted(path))
            return path;
        return System.IO.Path.GetFullPath(path);
    }
}

/// <summary>The worksheets of a workbook, in tab order.</summary>
public class Sheets : System.Collections.IEnumerable
{
    private readonly List<Worksheet> _sheets;

    internal Sheets(IEnumerable<Worksheet> sheets) => _sheets = sheets.ToList();

    public int Count => _sheets.Count;

    /// <summary>A 1-based index or a sheet name.</summary>
    public Worksheet this[object Index] => Index is string name
        ? _sheets.First(ws => string.Equals(ws.Name, name, StringComparison.OrdinalIgnoreCase))
        : _sheets[Convert.ToInt32(Index) - 1];

    public System.Collections.IEnumerator GetEnumerator() => _sheets.ToList().GetEnumerator();
}
