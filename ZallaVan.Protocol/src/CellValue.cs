/*
 * Models a cell value as a tagged record in which Kind selects the one optional field that carries
 * the data. The factory methods build instances that pass IsValid. IsValid requires the chosen
 * field to be set and the other two to be null, so a value read from JSON can be checked before
 * use.
 */
using System.Text.Json.Serialization;

namespace ZallaVan.Protocol;

/// <summary>
/// The converter writes member names such as "Number" instead of integers, so the wire form follows
/// the names rather than the order of the members.
/// </summary>
[Serializable, JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<CellValueKind>))]
public enum CellValueKind { Null, Number, String, Error, Bool }

[Serializable]
public sealed record CellValue(
    CellValueKind Kind,
    double?       NumberValue = null,
    string?       StringValue = null,
    bool?         BoolValue   = null)
{
    public static CellValue Null()                  => new(CellValueKind.Null);
    public static CellValue Number(double value)    => new(CellValueKind.Number, NumberValue: value);
    public static CellValue Text(string value)      => new(CellValueKind.String, StringValue: value);
    /// <summary>
    /// Error literals share StringValue with text; only Kind tells the two apart.
    /// </summary>
    public static CellValue ErrorLiteral(string literal) => new(CellValueKind.Error, StringValue: literal);
    public static CellValue Boolean(bool value)     => new(CellValueKind.Bool, BoolValue: value);

    public bool IsValid(out string? error)
    {
        switch (Kind)
        {
            case CellValueKind.Null:
                if (NumberValue is not null || StringValue is not null || BoolValue is not null)
                {
                    error = "Null cell value cannot populate typed value fields.";
                    return false;
                }
                error = null;
                return true;
            case CellValueKind.Number:
                // The pattern both checks that NumberValue has a value and binds it to n. NaN and
                // infinities fail, so Number(double.NaN) builds but is invalid.
                if (NumberValue is not { } n || !double.IsFinite(n) || StringValue is not null || BoolValue is not null)
                {
                    error = "Number cell value requires a finite NumberValue only.";
                    return false;
                }
                error = null;
                return true;
            case CellValueKind.String:
                // An empty string passes here, unlike the Error case, which rejects empty and
                // whitespace literals.
                if (StringValue is null || NumberValue is not null || BoolValue is not null)
                {
                    error = "String cell value requires StringValue only.";
                    return false;
                }
                error = null;
                return true;
            case CellValueKind.Error:
                if (string.IsNullOrWhiteSpace(StringValue) || NumberValue is not null || BoolValue is not null)
                {
                    error = "Error cell value requires a non-empty StringValue error literal only.";
                    return false;
                }
                error = null;
                return true;
            case CellValueKind.Bool:
                if (BoolValue is null || NumberValue is not null || StringValue is not null)
                {
                    error = "Bool cell value requires BoolValue only.";
                    return false;
                }
                error = null;
                return true;
            // Reached for numeric values outside the declared members, such as a cast like
            // (CellValueKind)7.
            default:
                error = $"Unsupported CellValueKind {Kind}.";
                return false;
        }
    }
}
