/*
 * Reads and writes a COM object's Formula2 property by reflection-based late binding, so no typed
 * Excel interop is needed; the setter lets failures propagate while the getter swallows them.
 */
using System.Reflection;

namespace ZallaVan.AddIn;

/// <summary>
/// Late-bound helpers for Excel's Formula2 property.
/// </summary>
public static class ComLateBind
{
    public static void SetFormula2(object comObject, string formula)
    {
        comObject.GetType().InvokeMember(
            "Formula2",
            BindingFlags.SetProperty,
            null, // binder
            comObject,
            new object[] { formula });
    }

    public static string? GetFormula2(object comObject)
    {
        try
        {
            var result = comObject.GetType().InvokeMember(
                "Formula2",
                BindingFlags.GetProperty,
                null,
                comObject,
                null);
            // A non-string result also yields null, so null means either failure or non-text.
            return result as string;
        }
        catch
        {
            return null;
        }
    }
}
