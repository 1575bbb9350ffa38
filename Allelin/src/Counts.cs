using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Counts (the Count tool's markups, type "measureCount"): the symbols a count's points take, the
/// inspector's patches, the total, and selecting or resuming a count on the page.</summary>
internal static class Counts
{
    public const string Type = "measureCount";

    /// <summary>The symbols; the last, a grouped symbol, is offered only when the selection has one.</summary>
    public static readonly IReadOnlyList<(string Key, string Title)> Shapes =
        [("circle", "Circle"), ("square", "Square"), ("triangle", "Triangle"), ("cross", "Cross"), ("check", "Check Mark"), ("group", "Symbol")];

    public static JsonObject ShapePatch(int index) => new() { ["countShape"] = Shapes[Math.Clamp(index, 0, Shapes.Count - 1)].Key };

    public static int ShapeIndex(string? shape) => Math.Max(0, Shapes.ToList().FindIndex(s => s.Key == shape));

    /// <summary>A typed size: empty goes back to the line width's; a positive number of points is taken;
    /// anything else is refused.</summary>
    public static (bool Ok, JsonObject? Patch) SizeEdit(string text)
    {
        var t = text.Trim();
        if (t.Length == 0) return (true, new JsonObject { ["countSize"] = null });
        return double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out var n) && double.IsFinite(n) && n > 0
            ? (true, new JsonObject { ["countSize"] = Math.Round(n, 2) })
            : (false, null);
    }

    public static string SizeText(double? size) => size is { } s ? s.ToString("0.##", CultureInfo.CurrentCulture) : "";

    public static JsonObject NumbersPatch(bool on) => new() { ["countNumbers"] = on };

    /// <summary>Whether the count rows show (a count is selected, or the Count tool is up) and the total
    /// row (only counts are selected).</summary>
    public static (bool Measured, bool Total) Rows(IReadOnlyList<JsonObject> selection, string tool)
    {
        var counts = selection.Count(m => Markup.Type(m) == Type);
        return (counts > 0 || selection.Count == 0 && tool == Type, counts > 0 && counts == selection.Count);
    }

    /// <summary>The points of a count: its own tally, or its points.</summary>
    private static int PointsOf(JsonObject m)
        => m["count"] is JsonValue v && v.TryGetValue<int>(out var n) ? Math.Max(0, n)
            : (m["geometry"]?["points"] ?? m["points"]) is JsonArray a ? a.Count : 0;

    public static int TotalOf(IReadOnlyList<JsonObject> counted) => counted.Sum(PointsOf);

    public static string ValueText(int total) => total.ToString("N0", CultureInfo.CurrentCulture);

    public static string TotalTip(IReadOnlyList<JsonObject> counted)
        => counted.Count == 1 ? SetText.Plural(PointsOf(counted[0]), "point")
            : $"{counted.Count} counts: " + string.Join(" + ", counted.Select(PointsOf));

    /// <summary>Selects every point of a count on the page, as a statement; null for another type.</summary>
    public static string? SelectAllStatement(string type, string id)
        => type == Type ? $"window.allelin.count.selectAll({JsonSerializer.Serialize(id)});" : null;

    public static string? SelectAllScript(string type, string id) => SelectAllStatement(type, id) is { } s ? s + " 0" : null;

    /// <summary>Goes on adding points to a count (a Call, under window.allelin).</summary>
    public static string ResumeCall(string id) => $"count.resume({JsonSerializer.Serialize(id)})";
}
