// Example host: plays Excel's part with the Excel stand-in (stubs/Excel) so the add-in can be followed here.
// Usage: ExcelHost.exe <workbook.xlsx> [seconds the user stays idle after opening]
// It runs a WinForms message loop as Excel's main thread, loads the add-in (AutoOpen), opens the workbook, edits
// one cell, saves, closes, unloads the add-in (AutoClose) and exits, then prints what the add-in logged meanwhile.
// A missing workbook is first created as a one-sheet sample. Under Mono a UNC path such as \\localhost\share\demo.xlsx
// is an ordinary file name in the current directory, so the add-in treats it as a file on a share.
using System.Windows.Forms;
using ClosedXML.Excel;
using ExcelDna.Integration;
using ZallaVan.AddIn;
using Excel = Microsoft.Office.Interop.Excel;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("usage: ExcelHost.exe <workbook.xlsx> [idle seconds]");
            return 2;
        }
        string path = args[0];
        int idleSeconds = args.Length > 1 ? int.Parse(args[1]) : 1;
        string log = Path.Combine(AddInEntry.SessionsRoot(), "logs", "addin.log");
        long logStart = File.Exists(log) ? new FileInfo(log).Length : 0;

        if (!File.Exists(path))
        {
            using var sample = new XLWorkbook();
            sample.AddWorksheet("Sheet1").Cell(1, 1).Value = "sample";
            sample.SaveAs(path);
            Console.WriteLine("host: created sample workbook " + path);
        }

        int exitCode = 1;
        var context = new WindowsFormsSynchronizationContext();
        SynchronizationContext.SetSynchronizationContext(context);
        context.Post(async _ =>
        {
            try
            {
                await PlayExcelAsync(path, idleSeconds);
                exitCode = 0;
            }
            catch (Exception ex) { Console.WriteLine("host: failed: " + ex); }
            finally { Application.ExitThread(); }
        }, null);
        Application.Run();

        Console.WriteLine("--- add-in log (" + log + ")");
        using (var reader = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            reader.Position = Math.Min(logStart, reader.Length);
            Console.Write(new StreamReader(reader).ReadToEnd());
        }
        return exitCode;
    }

    /// <summary>Excel's part: its events come from the stand-in as Excel would raise them.</summary>
    private static async Task PlayExcelAsync(string path, int idleSeconds)
    {
        var excel = new Excel.Application();
        ExcelDnaUtil.Application = excel;
        var addIn = new AddInEntry();
        Console.WriteLine("host: loading the add-in (AutoOpen)");
        addIn.AutoOpen();

        Console.WriteLine("host: opening " + path);
        var wb = excel.Workbooks.Open(path);
        Console.WriteLine($"host: idle for {idleSeconds}s while Excel's message loop runs");
        await Task.Delay(TimeSpan.FromSeconds(idleSeconds));

        var sheet = (Excel.Worksheet)wb.Worksheets[1];
        Console.WriteLine("host: typing 42 into " + sheet.Name + "!A1");
        ((Excel.Range)sheet.Cells[1, 1]).Value2 = 42.0;
        Console.WriteLine("host: saving");
        wb.Save();
        await Task.Delay(200);
        Console.WriteLine("host: closing the workbook");
        wb.Close();

        Console.WriteLine("host: unloading the add-in (AutoClose)");
        addIn.AutoClose();
    }
}
