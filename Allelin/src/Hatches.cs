using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Hatch patterns inside closed shapes: the presets (style.hatch), their size, angle, line width
/// and colour (style.hatchScale, hatchAngle, hatchWidth, hatchColor), and the patches that set them.
/// </summary>
internal static class Hatches
{
    private static readonly (string Id, string Title)[] Patterns =
    [
        ("none", "None"), ("diagonal", "Diagonal"), ("cross", "Crosshatch"), ("horizontal", "Horizontal"),
        ("vertical", "Vertical"), ("grid", "Grid"), ("dots", "Dots"), ("brick", "Brick"), ("insulation", "Insulation"),
    ];

    public static readonly IReadOnlyList<string> Titles = Patterns.Select(p => p.Title).ToList();

    public static readonly double[] Scales = [0.5, 1, 2, 4];
    public static readonly string[] ScaleTitles = ["Small", "Medium", "Large", "Extra Large"];

    /// <summary>The markup types a hatch fills.</summary>
    public static readonly IReadOnlySet<string> Types =
        new HashSet<string>(StringComparer.Ordinal) { "rect", "ellipse", "polygon", "cloud", "measureArea", "measureVolume" };

    public static bool Applies(string type) => Types.Contains(type);

    /// <summary>The style's pattern; "none" when it has none.</summary>
    public static string Id(JsonObject style) =>
        style["hatch"] is JsonValue v && v.TryGetValue(out string? id) && id.Trim().Length > 0 ? id : "none";

    /// <summary>The preset's place in <see cref="Titles"/>; None for no pattern, −1 for one that isn't a preset.</summary>
    public static int Index(string? id) =>
        string.IsNullOrEmpty(id) ? 0 : Array.FindIndex(Patterns, p => p.Id == id);

    /// <summary>A pattern that isn't a preset, named after its id.</summary>
    public static string PatternTitle(string? id) =>
        string.IsNullOrEmpty(id) ? "None" : char.ToUpper(id[0], CultureInfo.CurrentCulture) + id[1..];

    public static JsonObject PatternPatch(int index) => new() { ["hatch"] = Patterns[Math.Clamp(index, 0, Patterns.Length - 1)].Id };

    /// <summary>The size closest to the style's.</summary>
    public static int ScaleIndex(double scale) =>
        Enumerable.Range(0, Scales.Length).OrderBy(i => Math.Abs(Scales[i] - scale)).First();

    public static JsonObject ScalePatch(int index) => new() { ["hatchScale"] = Scales[Math.Clamp(index, 0, Scales.Length - 1)] };

    /// <summary>Angles run 0–180°; anything else folds into that range.</summary>
    public static double ClampAngle(double angle) =>
        double.IsFinite(angle) ? ((angle % 180) + 180) % 180 : 45;

    public static JsonObject AnglePatch(double angle) => new() { ["hatchAngle"] = ClampAngle(angle) };

    /// <summary>Hatch lines are 0.25 to 8 points wide.</summary>
    public static double ClampWidth(double width) => double.IsFinite(width) ? Math.Clamp(width, 0.25, 8) : 1;

    public static JsonObject WidthPatch(double width) => new() { ["hatchWidth"] = ClampWidth(width) };

    public static JsonObject ColourPatch(string hex) => new() { ["hatchColor"] = hex };
}
