namespace ZallaVan.Protocol;

/// <summary>
/// Members that .NET Framework 4.8 lacks and Polyfill does not add, as C# 14 static extension
/// members so call sites read as on .NET; compiled for net48 only.
/// </summary>
public static class Net48Compat
{
    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    extension(Environment)
    {
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
    }
}
