using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Cut-outs: polygons subtracted from an area measurement (its geometry's "holes"), whether their
/// edges count in its perimeter ("includeHolePerimeter"), the tool that draws one, and the page's
/// "cutout" answer.</summary>
internal static class Cutouts
{
    /// <summary>Arms the page's cut-out tool; the page answers with a "cutout" message.</summary>
    public const string ToolScript = "window.allelin.cutOut(); 0";

    /// <summary>The markups a cut-out applies to: areas (and volumes, which are areas with a depth).</summary>
    public static bool Applies(string type) => type is "measureArea" or "measureVolume";

    public static int Count(JsonObject area) => area["geometry"]?["holes"] is JsonArray holes ? holes.Count : 0;

    public static string CountText(int count) => count == 0 ? "None" : SetText.Plural(count, "cut-out");

    public static bool IncludeEdges(JsonObject area) => area["includeHolePerimeter"] is JsonValue v && v.TryGetValue<bool>(out var on) && on;

    /// <summary>Takes every cut-out off the area.</summary>
    public static void Remove(JsonObject area) => (area["geometry"] as JsonObject)?.Remove("holes");

    public static void SetIncludeEdges(JsonObject area, bool on) => area["includeHolePerimeter"] = on;

    /// <summary>The "cutout" message: { ok, reason }.</summary>
    public static CutoutResult Parse(JsonElement m) => new(PageMessage.Bool(m, "ok"), PageMessage.Str(m, "reason"));

    /// <summary>Why the page refused a cut-out, in words.</summary>
    public static string RefusedText(string reason) => reason switch
    {
        "outside" => "The cut-out has to lie inside the area.",
        "overlap" => "The cut-out can't overlap another cut-out.",
        "small" => "The cut-out is too small.",
        "locked" => "The area is locked.",
        "none" => "Select one area measurement first.",
        { Length: > 0 } other => other,
        _ => "The cut-out couldn't be made.",
    };
}
