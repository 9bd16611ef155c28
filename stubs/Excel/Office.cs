// Stands in for Excel's command bars, built-in dialogs, recent-file list and enums (Microsoft.Office.Interop.Excel;
// CommandBars and CommandBarControl are Microsoft.Office.Core types in Office).
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel;

public enum XlBuiltInDialog
{
    xlDialogOpen = 1,
    xlDialogSaveAs = 5,
}

public enum XlReferenceStyle
{
    xlA1 = 1,
    xlR1C1 = -4150,
}

/// <summary>Excel's built-in command bar controls, each found by its id.</summary>
public class CommandBars
{
    private readonly Dictionary<int, CommandBarControl> _controls = new();

    /// <summary>The built-in control with the given id (enabled until the host disables it), or null when no id is given.</summary>
    public CommandBarControl FindControl([Optional] object Type, [Optional] object Id, [Optional] object Tag, [Optional] object Visible)
    {
        if (Id is null || Id == System.Type.Missing) return null;
        var id = Convert.ToInt32(Id);
        if (!_controls.TryGetValue(id, out var control)) _controls[id] = control = new CommandBarControl(id);
        return control;
    }
}

/// <summary>A command bar control; Excel disables commands such as Open while a cell is being edited.</summary>
public class CommandBarControl
{
    internal CommandBarControl(int id) => Id = id;

    public int Id { get; }
    public bool Enabled { get; set; } = true;
}

/// <summary>Excel's built-in dialogs.</summary>
public class Dialogs
{
    public Dialog this[XlBuiltInDialog Index] => new(Index);
}

/// <summary>A built-in dialog.</summary>
public class Dialog
{
    internal Dialog(XlBuiltInDialog kind) => Kind = kind;

    public XlBuiltInDialog Kind { get; }

    /// <summary>Shows the dialog; no user is here to fill it in, so it is dismissed at once (false, as Cancel).</summary>
    public bool Show([Optional] object Arg1, [Optional] object Arg2, [Optional] object Arg3, [Optional] object Arg4,
        [Optional] object Arg5, [Optional] object Arg6, [Optional] object Arg7, [Optional] object Arg8,
        [Optional] object Arg9, [Optional] object Arg10, [Optional] object Arg11, [Optional] object Arg12,
        [Optional] object Arg13, [Optional] object Arg14, [Optional] object Arg15, [Optional] object Arg16,
        [Optional] object Arg17, [Optional] object Arg18, [Optional] object Arg19, [Optional] object Arg20,
        [Optional] object Arg21, [Optional] object Arg22, [Optional] object Arg23, [Optional] object Arg24,
        [Optional] object Arg25, [Optional] object Arg26, [Optional] object Arg27, [Optional] object Arg28,
        [Optional] object Arg29, [Optional] object Arg30) => false;
}

/// <summary>Excel's recently used files, newest first.</summary>
public class RecentFiles
{
    private readonly List<RecentFile> _files = new();

    public int Count => _files.Count;

    /// <summary>1-based.</summary>
    public RecentFile this[int Index] => _files[Index - 1];

    public RecentFile Add(string Name)
    {
        _files.RemoveAll(f => string.Equals(f.Path, Name, StringComparison.OrdinalIgnoreCase));
        var file = new RecentFile(this, Name);
        _files.Insert(0, file);
        return file;
    }

    internal void Remove(RecentFile file) => _files.Remove(file);
}

/// <summary>One entry of the recent-file list.</summary>
public class RecentFile
{
    private readonly RecentFiles _list;

    internal RecentFile(RecentFiles list, string path)
    {
        _list = list;
        Path = path;
    }

    /// <summary>The file's full path.</summary>
    public string Path { get; }

    public void Delete() => _list.Remove(this);
}
