using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Allelin;

/// <summary>
/// The inspector's Position rows: where the selection sits and how big it is on the sheet, in
/// points (the page's selectionGeometry answers <c>{ x, y, width, height, locked, scaled }</c>),
/// and typing a new value in (setSelectionGeometry, which answers an empty text when it applied).
/// </summary>
internal static class PositionFields
{
    public sealed record Recorded(IReadOnlyDictionary<string, double> Values, bool Locked, string? Scaled);

    public static readonly IReadOnlyList<(string, string)> Fields = [("x", "X"), ("y", "Y"), ("width", "Width"), ("height", "Height")];

    public static string Tooltip((string, string) field) => field.Item1 switch
    {
        "x" => "From the sheet's left edge, in points",
        "y" => "From the sheet's top edge, in points",
        "width" => "The selection's width, in points",
        _ => "The selection's height, in points",
    };

    /// <summary>Every markup kind that sits in a box has a position.</summary>
    public static bool Applies(string type) => type is not ("" or "unknown" or "link" or "legend");

    public static string Expression(IReadOnlyList<string> ids) => Js.Value("selectionGeometry", ids.ToArray());

    public static Recorded? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var m = doc.RootElement;
            if (m.ValueKind != JsonValueKind.Object) return null;
            var values = new Dictionary<string, double>();
            foreach (var (key, _) in Fields)
            {
                if (!m.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.Number) return null;
                values[key] = v.GetDouble();
            }
            return new Recorded(values, RfiRules.Bool(m, "locked"), RfiRules.Str(m, "scaled") is { Length: > 0 } s ? s : null);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Each value as the row shows it: up to two decimals, invariant.</summary>
    public static Dictionary<string, string> Texts(Recorded recorded) =>
        recorded.Values.ToDictionary(kv => kv.Key, kv => kv.Value.ToString("0.##", CultureInfo.InvariantCulture));

    public static bool Editable(bool editable, Recorded recorded) => editable && !recorded.Locked;

    public static string? ScaledLabel(Recorded recorded) => recorded.Scaled;

    /// <summary>What typing into a row does: nothing when unchanged, the old text back when blank, a bell for no number, else apply.</summary>
    public static PositionAction Plan(string typed, string? shown) =>
        typed == shown ? PositionAction.Nothing
        : typed.Length == 0 ? PositionAction.Restore
        : double.TryParse(typed, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && double.IsFinite(d) ? PositionAction.Apply
        : PositionAction.Reject;

    public static string SetExpression(string key, string typed, IReadOnlyList<string> ids) =>
        Js.Value("setSelectionGeometry", ids.ToArray(), key, double.Parse(typed, NumberStyles.Float, CultureInfo.InvariantCulture));
}
