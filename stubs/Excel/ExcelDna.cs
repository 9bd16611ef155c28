// Stands in for Excel-DNA (ExcelDna.Integration): the add-in interface, QueueAsMacro and the Application handle.
using System.Threading;

namespace ExcelDna.Integration;

/// <summary>The add-in's entry points: Excel-DNA calls AutoOpen when the add-in loads and AutoClose when it unloads.</summary>
public interface IExcelAddIn
{
    void AutoOpen();
    void AutoClose();
}

/// <summary>An action run as a macro on Excel's main thread.</summary>
public delegate void ExcelAction();

/// <summary>The Excel instance the add-in is loaded into.</summary>
public static class ExcelDnaUtil
{
    /// <summary>Excel's Application object. The host playing Excel sets it after creating the Application.</summary>
    public static object Application { get; set; } = null;
}

/// <summary>Runs work on Excel's main thread.</summary>
public static class ExcelAsyncUtil
{
    /// <summary>
    /// Posts the action to Excel's main thread (the WinForms thread that created the Application), where it runs
    /// once the thread's message loop gets to it. An exception from the action is written to the error output, as
    /// Excel-DNA logs it, and does not reach the message loop.
    /// </summary>
    public static void QueueAsMacro(ExcelAction action)
    {
        var app = ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application
            ?? Microsoft.Office.Interop.Excel.Application.Latest
            ?? throw new InvalidOperationException("no Excel Application is running");
        app.MainThread.Post(_ =>
        {
            try { action(); }
            catch (Exception ex) { Console.Error.WriteLine("QueueAsMacro action failed: " + ex); }
        }, null);
    }
}
