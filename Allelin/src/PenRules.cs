using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The pen and its companions: pen types and their remembered looks, pressure curves and
/// steadying, the nudge radius, pen favourites (Tool Chest entries that keys 1–9 choose), the
/// eraser and highlighter, and Ortho (lines held to an angle step from a base angle), with the
/// scripts that hand each to the page and the readings of what the page reports back.
/// </summary>
internal static class PenRules
{
    public static readonly IReadOnlyList<(string, string)> Types =
        [("ballpoint", "Ballpoint"), ("marker", "Marker"), ("pencil", "Pencil"), ("fountain", "Fountain Pen"), ("brush", "Brush")];

    public static readonly IReadOnlyList<(string, string)> Curves = [("linear", "Even"), ("soft", "Soft"), ("firm", "Firm")];

    /// <summary>How much a stroke is smoothed as it is drawn (style.streamline), and its title.</summary>
    public static readonly IReadOnlyList<(double, string)> Steadying = [(0, "Off"), (0.3, "Low"), (0.6, "Medium"), (0.85, "High")];

    public static readonly IReadOnlyList<int> NudgeRadii = [4, 8, 12, 16, 24];
    public static readonly IReadOnlyList<int> OrthoSteps = [15, 30, 45, 90];
    public static readonly IReadOnlyList<(string, string)> EraserModes = [("stroke", "Whole Strokes"), ("partial", "Partial")];
    public static readonly IReadOnlyList<int> EraserSizes = [8, 16, 24, 40];
    public static readonly IReadOnlyList<(string, string)> HighlighterModes = [("free", "Freehand"), ("text", "Over Text")];
    public static readonly IReadOnlyList<double> HighlighterSizes = [6, 12, 18, 24];

    /// <summary>Pen favourites: no more than keys 1–9 reach.</summary>
    public const int MaxFavourites = 9;

    // -- pen types ------------------------------------------------------------------------

    public static string TypeId(JsonObject? style) =>
        style?["penType"] is JsonValue v && v.TryGetValue(out string? id) && Types.Any(t => t.Item1 == id) ? id : Types[0].Item1;

    public static int TypeIndex(JsonObject style) => Math.Max(0, Types.ToList().FindIndex(t => t.Item1 == TypeId(style)));

    private static readonly string[] LookKeys = ["width", "opacity", "streamline", "blend"];

    /// <summary>
    /// Switching a pen to another type: the current type's look is kept in <paramref name="looks"/>
    /// and the new type's kept look (if any) comes back with the type in the patch.
    /// </summary>
    public static JsonObject TypePatch(string id, JsonObject? current, JsonObject looks)
    {
        if (current is not null)
        {
            var kept = new JsonObject();
            foreach (var key in LookKeys)
                if (current[key] is { } value) kept[key] = value.DeepClone();
            looks[TypeId(current)] = kept;
        }
        var patch = looks[id] is JsonObject look ? (JsonObject)look.DeepClone() : new JsonObject();
        patch["penType"] = id;
        return patch;
    }

    // -- pressure, steadying, nudge -------------------------------------------------------

    public static string Curve(string? stored) => Curves.Any(c => c.Item1 == stored) ? stored! : Curves[0].Item1;

    public static int CurveIndex(string curve) => Math.Max(0, Curves.ToList().FindIndex(c => c.Item1 == curve));

    public static JsonObject SteadyingPatch(int index) => new() { ["streamline"] = Steadying[Math.Clamp(index, 0, Steadying.Count - 1)].Item1 };

    /// <summary>The steadying closest to the style's; none given is Off.</summary>
    public static int SteadyingIndex(double? streamline) => Nearest(Steadying.Select(s => s.Item1).ToList(), streamline ?? 0);

    public static int NudgeRadius(int? stored) => NudgeRadii[Nearest(NudgeRadii.Select(r => (double)r).ToList(), stored ?? 8)];

    public static string NudgeRadiusTitle(int radius) => $"{radius.ToString(CultureInfo.CurrentCulture)} px";

    public static int NudgeRadiusIndex(int radius) => Nearest(NudgeRadii.Select(r => (double)r).ToList(), radius);

    /// <summary>The pen options for the page.</summary>
    public static string OptionsScript(bool pressure, string curve, bool straighten, bool shapes, bool nudge, int nudgeRadius) =>
        "window.allelin.setPenOptions(" + new JsonObject
        {
            ["pressure"] = pressure, ["curve"] = Curve(curve), ["straighten"] = straighten,
            ["shapes"] = shapes, ["nudge"] = nudge, ["nudgeRadius"] = NudgeRadius(nudgeRadius),
        }.ToJsonString() + "); 0";

    // -- eraser and highlighter -----------------------------------------------------------

    public static string EraserMode(string? stored) => EraserModes.Any(m => m.Item1 == stored) ? stored! : EraserModes[0].Item1;

    public static int EraserModeIndex(string mode) => Math.Max(0, EraserModes.ToList().FindIndex(m => m.Item1 == mode));

    public static int EraserSize(int? stored) => EraserSizes[Nearest(EraserSizes.Select(s => (double)s).ToList(), stored ?? 16)];

    public static string EraserSizeTitle(int size) => $"{size.ToString(CultureInfo.CurrentCulture)} px";

    public static int EraserSizeIndex(int size) => Nearest(EraserSizes.Select(s => (double)s).ToList(), size);

    public static string HighlighterMode(string? stored) => HighlighterModes.Any(m => m.Item1 == stored) ? stored! : HighlighterModes[0].Item1;

    public static int HighlighterModeIndex(string mode) => Math.Max(0, HighlighterModes.ToList().FindIndex(m => m.Item1 == mode));

    public static double HighlighterSize(double? stored) => HighlighterSizes[Nearest(HighlighterSizes, stored ?? 12)];

    public static string HighlighterSizeTitle(double size) => $"{size.ToString("0.#", CultureInfo.CurrentCulture)} pt";

    public static int HighlighterSizeIndex(double size) => Nearest(HighlighterSizes, size);

    public static string InkScript(string eraserMode, int eraserSize, string highlighterMode, double highlighterSize) =>
        "window.allelin.setInkOptions(" + new JsonObject
        {
            ["eraserMode"] = EraserMode(eraserMode), ["eraserSize"] = EraserSize(eraserSize),
            ["highlighterMode"] = HighlighterMode(highlighterMode), ["highlighterSize"] = HighlighterSize(highlighterSize),
        }.ToJsonString() + "); 0";

    // -- favourites -----------------------------------------------------------------------

    public static bool IsFavourite(JsonObject entry) =>
        Markup.Text(entry, "type") == "pen" && entry["favourite"] is JsonValue v && v.TryGetValue(out bool f) && f;

    /// <summary>The Tool Chest's pen favourites with their index in it, at most nine, in order.</summary>
    public static List<(int, JsonObject)> Favourites(IReadOnlyList<string> entries)
    {
        var favourites = new List<(int, JsonObject)>();
        for (int i = 0; i < entries.Count && favourites.Count < MaxFavourites; i++)
        {
            try
            {
                if (JsonNode.Parse(entries[i]) is JsonObject o && IsFavourite(o)) favourites.Add((i, o));
            }
            catch (JsonException) { }
        }
        return favourites;
    }

    /// <summary>The favourite key <paramref name="digit"/> (1–9) chooses; null when there is none.</summary>
    public static JsonObject? ForDigit(IReadOnlyList<string> entries, int digit) =>
        Favourites(entries) is var f && digit >= 1 && digit <= f.Count ? f[digit - 1].Item2 : null;

    public static JsonObject NewFavourite(JsonObject style, bool pressure, string curve, string? name)
    {
        var entry = new JsonObject
        {
            ["type"] = "pen",
            ["favourite"] = true,
            ["style"] = style.DeepClone(),
            ["pressure"] = pressure,
            ["curve"] = Curve(curve),
        };
        if (!string.IsNullOrWhiteSpace(name)) entry["name"] = name.Trim();
        return entry;
    }

    public static JsonObject Renamed(JsonObject entry, string name)
    {
        var renamed = (JsonObject)entry.DeepClone();
        if (string.IsNullOrWhiteSpace(name)) renamed.Remove("name");
        else renamed["name"] = name.Trim();
        return renamed;
    }

    /// <summary>What choosing a favourite sets: the pen's look, pressure and curve.</summary>
    public static (JsonObject, bool, string) Applied(JsonObject entry) =>
        (entry["style"] as JsonObject is { } s ? (JsonObject)s.DeepClone() : new JsonObject(),
         entry["pressure"] is JsonValue p && p.TryGetValue(out bool pressure) && pressure,
         Curve(Markup.Text(entry, "curve")));

    /// <summary>The script that takes up a favourite: its look, then the pen, sticky.</summary>
    public static string ApplyScript(JsonObject entry) =>
        "window.allelin.setStyle(" + Applied(entry).Item1.ToJsonString() + "); window.allelin.setTool(\"pen\", { sticky: true }); 0";

    public static string Tip(JsonObject entry, int number) =>
        (Markup.Text(entry, "name") is { Length: > 0 } name ? name : "Pen favourite") + $" ({number.ToString(CultureInfo.CurrentCulture)})";

    /// <summary>A favourite's colour, width and opacity, for its swatch.</summary>
    public static (string, double, double) Look(JsonObject entry)
    {
        var style = entry["style"] as JsonObject ?? new JsonObject();
        return (Styles.Colour(style["stroke"]) ?? Styles.Colour(style["color"]) ?? "#000000",
            Styles.Number(style["width"]) ?? 2, Styles.Number(style["opacity"]) ?? 1);
    }

    // -- Ortho ----------------------------------------------------------------------------

    /// <summary>The step nearest to <paramref name="step"/> among <see cref="OrthoSteps"/>.</summary>
    public static int StepOf(int step) => OrthoSteps[Nearest(OrthoSteps.Select(s => (double)s).ToList(), step)];

    public static string StepTitle(int step) => $"{step.ToString(CultureInfo.CurrentCulture)}°";

    public static int StepIndex(int step) => Nearest(OrthoSteps.Select(s => (double)s).ToList(), step);

    public static string OrthoScript(bool on) => $"window.allelin.setOrtho({(on ? "true" : "false")}); 0";

    public static string OrthoStepScript(int step) => $"window.allelin.setOrthoStep({StepOf(step).ToString(CultureInfo.InvariantCulture)}); 0";

    public static string OrthoAngleScript(double degrees) => $"window.allelin.setOrthoAngle({degrees.ToString("R", CultureInfo.InvariantCulture)}); 0";

    /// <summary>Starts picking the base angle from a line on the sheet.</summary>
    public static string OrthoPickScript() => "window.allelin.pickOrthoAngle(); 0";

    public static string OrthoResetScript() => "window.allelin.setOrthoAngle(0); 0";

    /// <summary>The page's "ortho" message: whether Ortho is on; null when it doesn't say.</summary>
    public static bool? OrthoFrom(JsonElement m) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty("on", out var on) && on.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? on.ValueKind == JsonValueKind.True : null;

    /// <summary>The page's "orthoAngle" message: the base angle, and whether it was picked from a line.</summary>
    public static (double, bool)? OrthoAngleFrom(JsonElement m) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty("angle", out var a) && a.ValueKind == JsonValueKind.Number
            && a.GetDouble() is var angle && double.IsFinite(angle)
            ? (Normal(angle), m.TryGetProperty("picked", out var p) && p.ValueKind == JsonValueKind.True) : null;

    /// <summary>The page's "orthoPick" message: whether a pick is under way, and its note.</summary>
    public static (bool, string?)? OrthoPickFrom(JsonElement m) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty("active", out var a) && a.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? (a.ValueKind == JsonValueKind.True, m.TryGetProperty("note", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null)
            : null;

    /// <summary>Degrees as shown: up to two decimals, invariant.</summary>
    public static string FormatDegrees(double degrees) => Normal(degrees).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Degrees as typed ("30", "22.5°", "-15"); null when they don't read.</summary>
    public static double? ParseDegrees(string text) =>
        double.TryParse(text.Trim().TrimEnd('°').Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && double.IsFinite(d)
            ? Normal(d) : null;

    /// <summary>The status band's words for Ortho: empty while off.</summary>
    public static string StatusText(bool on, double angle, int step)
    {
        if (!on) return "";
        string text = $"Ortho {StepTitle(StepOf(step))}";
        return Math.Abs(Normal(angle)) < 1e-9 ? text : text + $" from {FormatDegrees(angle)}°";
    }

    // Angles fold into [0, 180): a line's direction either way round is the same base.
    private static double Normal(double degrees) => ((degrees % 180) + 180) % 180;

    private static int Nearest(IReadOnlyList<double> values, double value) =>
        double.IsFinite(value) ? Enumerable.Range(0, values.Count).OrderBy(i => Math.Abs(values[i] - value)).First() : 0;
}
