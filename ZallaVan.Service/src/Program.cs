using System.ServiceProcess;
using ZallaVan.Licensing;

namespace ZallaVan.Service;

/// <summary>
/// Entry point. Under the service manager it runs <see cref="ZallaVanWindowsService"/>; started
/// from a console it runs the same components with console logging until Ctrl+C;
/// <c>--set-license KEY</c> registers a paid key and prints the outcome.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--set-license")
            return SetLicense(args.Length > 1 ? args[1] : null);

        if (!Environment.UserInteractive)
        {
            // The source must exist before the first entry is written to the ZallaVan log.
            EventLogWriter.EnsureSource();
            ServiceBase.Run(new ZallaVanWindowsService());
            return 0;
        }

        var service = new ServiceComponents(new ConsoleEventLogger(), new ConsoleLicenseAuditor());
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        service.Start();
        Console.Out.WriteLine("ZallaVan service running interactively; press Ctrl+C to stop.");
        stop.Wait();
        service.Stop();
        return 0;
    }

    private static int SetLicense(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            Console.Error.WriteLine("usage: ZallaVan.Service --set-license KEY");
            return 2;
        }
        // The same licence store the service reads; the service restricts its folder when it starts.
        var licenses = new LicenseManager(ServicePaths.Root, new ConsoleLicenseAuditor(), null, null, true);
        try
        {
            licenses.SetLicenseKey(key);
            var snapshot = licenses.Evaluate();
            Console.Out.WriteLine($"License registered: {snapshot.State}, customer '{snapshot.Customer}', " +
                $"{LicenseManager.MaxSeatsInfo(snapshot)} seat(s), expires {snapshot.ExpiresUtc:yyyy-MM-dd}.");
            return 0;
        }
        catch (InvalidLicenseException ex)
        {
            Console.Error.WriteLine($"License refused: {ex.Message}");
            return 1;
        }
    }
}
