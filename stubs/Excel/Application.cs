// Stands in for Excel's Application object (Microsoft.Office.Interop.Excel.Application) and its workbook events.
using System.Threading;
using System.Windows.Forms;

namespace Microsoft.Office.Interop.Excel;

public delegate void AppEvents_WorkbookOpenEventHandler(Workbook Wb);
public delegate void AppEvents_SheetChangeEventHandler(object Sh, Range Target);
public delegate void AppEvents_WorkbookBeforeSaveEventHandler(Workbook Wb, bool SaveAsUI, ref bool Cancel);
public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);
public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);

/// <summary>
/// One running Excel. Create it on the thread that runs the WinForms message loop: that thread is Excel's main
/// thread, and ExcelAsyncUtil.QueueAsMacro posts to it. Events are raised only while <see cref="EnableEvents"/>.
/// </summary>
public class Application
{
    public Application()
    {
        if (SynchronizationContext.Current is null)
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        MainThread = SynchronizationContext.Current!;
        Workbooks = new Workbooks(this);
        Latest = this;
    }

    /// <summary>The Application created last, for QueueAsMacro before ExcelDnaUtil.Application is set.</summary>
    internal static Application Latest { get; private set; }

    /// <summary>Excel's main thread, captured when the Application was created.</summary>
    internal SynchronizationContext MainThread { get; }

    /// <summary>False while Excel is in a modal state (a dialog, cell edit mode); the host sets it to play one.</summary>
    public bool Ready { get; set; } = true;

    public bool DisplayAlerts { get; set; } = true;
    public bool EnableEvents { get; set; } = true;
    public bool ScreenUpdating { get; set; } = true;

    public Workbooks Workbooks { get; }
    public CommandBars CommandBars { get; } = new();
    public Dialogs Dialogs { get; } = new();
    public RecentFiles RecentFiles { get; } = new();

    public event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
    public event AppEvents_SheetChangeEventHandler SheetChange;
    public event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave;
    public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
    public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;

    internal void RaiseWorkbookOpen(Workbook wb)
    {
        if (EnableEvents) WorkbookOpen?.Invoke(wb);
    }

    internal void RaiseSheetChange(Worksheet sheet, Range target)
    {
        if (EnableEvents) SheetChange?.Invoke(sheet, target);
    }

    internal bool RaiseWorkbookBeforeSave(Workbook wb, bool saveAsUi)
    {
        var cancel = false;
        if (EnableEvents) WorkbookBeforeSave?.Invoke(wb, saveAsUi, ref cancel);
        return cancel;
    }

    internal bool RaiseWorkbookBeforeClose(Workbook wb)
    {
        var cancel = false;
        if (EnableEvents) WorkbookBeforeClose?.Invoke(wb, ref cancel);
        return cancel;
    }

    internal void RaiseWorkbookActivate(Workbook wb)
    {
        if (EnableEvents) WorkbookActivate?.Invoke(wb);
    }
}
