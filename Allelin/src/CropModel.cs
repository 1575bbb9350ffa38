using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Crop Pages' numbers: the way of cropping, four margins or a width and height, all kept in
/// points and shown in the chosen unit.
/// </summary>
internal sealed class CropModel
{
    public sealed record Unit(string Key, string Title, double Points);

    public static readonly IReadOnlyList<string> HowTitles = ["Margins", "Size", "Remove the crop"];

    public static readonly IReadOnlyList<Unit> Units =
        [new("in", "Inches", 72), new("mm", "Millimetres", 72 / 25.4), new("pt", "Points", 1)];

    /// <summary>The unit and scope chosen before drawing on the sheet, read back when the
    /// drawn box reopens the dialog.</summary>
    public static (string Unit, string Scope)? DrawChoices { get; set; }

    public CropHow How { get; set; }
    public int UnitIndex { get; set; }
    public double? Top { get; set; }
    public double? Bottom { get; set; }
    public double? Left { get; set; }
    public double? Right { get; set; }
    public double? Width { get; set; }
    public double? Height { get; set; }

    public string UnitName => Units[Math.Clamp(UnitIndex, 0, Units.Count - 1)].Key;

    private double Scale => Units[Math.Clamp(UnitIndex, 0, Units.Count - 1)].Points;

    /// <summary>Typed text in the current unit as points; null when empty or not a number.</summary>
    public double? Points(string text) =>
        double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
        && double.IsFinite(v) && v >= 0
            ? v * Scale
            : null;

    /// <summary>Points as text in the current unit, to at most three decimals.</summary>
    public string Format(double? points) =>
        points is { } p ? Math.Round(p / Scale, 3).ToString("0.###", CultureInfo.InvariantCulture) : "";

    public static CropModel From(JsonObject? stored, JsonObject? drawn, (string Unit, string Scope)? drawnPick, SheetFrame? frame)
    {
        var model = new CropModel();
        if (stored is not null)
        {
            model.How = Enum.TryParse<CropHow>(PageTools.Str(stored["how"]), true, out var how) ? how : CropHow.Margins;
            model.UnitIndex = UnitOf(PageTools.Str(stored["unit"]));
            model.Top = Num(stored["top"]);
            model.Bottom = Num(stored["bottom"]);
            model.Left = Num(stored["left"]);
            model.Right = Num(stored["right"]);
        }
        model.Width = frame?.Width ?? Num(stored?["width"]);
        model.Height = frame?.Height ?? Num(stored?["height"]);
        if (drawn is not null)
        {
            // A drawn box is margins, measured by the page.
            model.How = CropHow.Margins;
            model.Top = Num(drawn["top"]) ?? 0;
            model.Bottom = Num(drawn["bottom"]) ?? 0;
            model.Left = Num(drawn["left"]) ?? 0;
            model.Right = Num(drawn["right"]) ?? 0;
            if (drawnPick is { } pick) model.UnitIndex = UnitOf(pick.Unit);
        }
        return model;
    }

    /// <summary>What the page's crop takes, in points.</summary>
    public JsonObject Spec() => How switch
    {
        CropHow.Reset => new JsonObject { ["how"] = "reset" },
        CropHow.Size => new JsonObject { ["how"] = "size", ["width"] = Width ?? 0, ["height"] = Height ?? 0 },
        _ => new JsonObject
        {
            ["how"] = "margins",
            ["top"] = Top ?? 0,
            ["bottom"] = Bottom ?? 0,
            ["left"] = Left ?? 0,
            ["right"] = Right ?? 0,
        },
    };

    public JsonObject ToStored(string scope) => new()
    {
        ["how"] = How.ToString(),
        ["unit"] = UnitName,
        ["top"] = Top,
        ["bottom"] = Bottom,
        ["left"] = Left,
        ["right"] = Right,
        ["scope"] = scope,
    };

    private static int UnitOf(string key) => Math.Max(0, Units.ToList().FindIndex(u => u.Key == key));

    private static double? Num(JsonNode? node) => PageTools.Num(node, double.NaN) is var v && double.IsFinite(v) ? v : null;
}
