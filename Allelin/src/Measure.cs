using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Allelin;

/// <summary>
/// Measuring: the scale presets, custom scales, the measurement types, volume depths, and
/// lengths as people type them (10, 12.5 m, 12'-6", 6").
/// </summary>
internal static class Measure
{
    /// <summary>The scale presets, architectural, engineering then metric; the third is the default.</summary>
    public static readonly IReadOnlyList<ScalePreset> Presets =
    [
        new("1/16\" = 1'-0\"", "architectural", 1.0 / 16, "in", 1, "ft"),
        new("1/8\" = 1'-0\"", "architectural", 1.0 / 8, "in", 1, "ft"),
        new("1/4\" = 1'-0\"", "architectural", 1.0 / 4, "in", 1, "ft"),
        new("3/8\" = 1'-0\"", "architectural", 3.0 / 8, "in", 1, "ft"),
        new("1/2\" = 1'-0\"", "architectural", 1.0 / 2, "in", 1, "ft"),
        new("3/4\" = 1'-0\"", "architectural", 3.0 / 4, "in", 1, "ft"),
        new("1\" = 1'-0\"", "architectural", 1, "in", 1, "ft"),
        new("3\" = 1'-0\"", "architectural", 3, "in", 1, "ft"),
        new("1\" = 10'", "engineering", 1, "in", 10, "ft"),
        new("1\" = 20'", "engineering", 1, "in", 20, "ft"),
        new("1\" = 30'", "engineering", 1, "in", 30, "ft"),
        new("1\" = 40'", "engineering", 1, "in", 40, "ft"),
        new("1\" = 50'", "engineering", 1, "in", 50, "ft"),
        new("1\" = 100'", "engineering", 1, "in", 100, "ft"),
        new("1:1", "metric", 1, "mm", 1, "mm"),
        new("1:10", "metric", 1, "mm", 10, "mm"),
        new("1:20", "metric", 1, "mm", 20, "mm"),
        new("1:50", "metric", 1, "mm", 50, "mm"),
        new("1:100", "metric", 1, "mm", 100, "mm"),
        new("1:200", "metric", 1, "mm", 200, "mm"),
        new("1:500", "metric", 1, "mm", 500, "mm"),
        new("1:1000", "metric", 1, "mm", 1000, "mm"),
    ];

    public static IReadOnlyList<string> PresetNames => Presets.Select(p => p.Name).ToList();

    public static ScalePreset? FindPreset(string? name) => Presets.FirstOrDefault(p => p.Name == name);

    /// <summary>A scale of the user's own: paper length in its unit equals world length in its unit.</summary>
    public static Scale Custom(double paper, string paperUnit, double world, string worldUnit, double precision) =>
        new(string.Create(CultureInfo.InvariantCulture, $"{paper:0.####} {paperUnit} = {world:0.####} {worldUnit}"),
            paper, paperUnit, world, worldUnit, precision);

    /// <summary>The basis scale with its world side in <paramref name="unit"/>: the same ratio, precision kept.</summary>
    public static Scale ForUnit(string unit, Scale basis) => basis.WorldUnit == unit ? basis
        : Custom(basis.Paper, basis.PaperUnit, basis.World * Inches(basis.WorldUnit) / Inches(unit), unit, basis.Precision);

    /// <summary>The scale that makes <paramref name="points"/> on paper (1/72") read as <paramref name="length"/>
    /// <paramref name="unit"/>: the basis's paper length and precision kept, its world length set.</summary>
    public static Scale Calibrate(double points, double length, string unit, Scale basis) =>
        Custom(basis.Paper, basis.PaperUnit, length * basis.Paper * Inches(basis.PaperUnit) / (points / 72), unit, basis.Precision);

    // Inches per unit of the length and depth units (in, and anything unknown, 1).
    private static double Inches(string unit) => unit switch
    {
        "ft" => 12, "yd" => 36, "m" => 1000 / 25.4, "cm" => 10 / 25.4, "mm" => 1 / 25.4, "pt" => 1 / 72.0, _ => 1,
    };

    /// <summary>The markup types that measure.</summary>
    public static bool IsMeasureType(string type) =>
        type is "measureLength" or "measurePolylength" or "measureArea" or "measurePerimeter" or "measureVolume"
            or "measureCount" or "measureAngle" or "measureRadius";

    /// <summary>The units a calibration's real distance can be given in.</summary>
    public static readonly IReadOnlyList<string> LengthUnits = ["ft", "in", "m", "cm", "mm"];

    /// <summary>The units a volume's depth can be given in.</summary>
    public static readonly IReadOnlyList<string> DepthUnits = ["ft", "in", "yd", "m", "cm", "mm"];

    /// <summary>A depth as the inspector shows it: up to three decimals, no trailing zeros.</summary>
    public static string DepthText(double depth) => depth.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>A typed depth; the unit follows one typed with it. Null for anything but a positive length.</summary>
    public static double? ParseDepth(string text, ref string unit) =>
        ParseLength(text, ref unit) is double d && d > 0 && DepthUnits.Contains(unit) ? d : null;

    /// <summary>
    /// A typed length in <paramref name="unit"/>, or in the unit typed with it (which then becomes
    /// the unit): "12.5", "3 m", "6\"", "12'", "12'-6\"" and "12' 6 1/2\"" (feet and inches read as feet).
    /// Null when it doesn't read.
    /// </summary>
    public static double? ParseLength(string text, ref string unit)
    {
        string t = text.Trim().Replace('’', '\'').Replace('”', '"').Replace("''", "\"");
        if (t.Length == 0) return null;
        var feet = FeetInchesPattern.Match(t);
        if (feet.Success && (feet.Groups["ft"].Success || feet.Groups["in"].Success))
        {
            double ft = feet.Groups["ft"].Success ? Number(feet.Groups["ft"].Value) ?? double.NaN : 0;
            double inches = feet.Groups["in"].Success ? Fraction(feet.Groups["in"].Value) ?? double.NaN : 0;
            if (double.IsNaN(ft) || double.IsNaN(inches)) return null;
            if (!feet.Groups["ft"].Success) { unit = "in"; return inches; }
            unit = "ft";
            return ft + inches / 12;
        }
        var withUnit = NumberUnitPattern.Match(t);
        if (!withUnit.Success) return null;
        double? value = Fraction(withUnit.Groups["n"].Value);
        if (value is null) return null;
        if (withUnit.Groups["u"].Value is { Length: > 0 } typed)
        {
            string u = typed.ToLowerInvariant() switch { "feet" or "foot" => "ft", "inch" or "inches" => "in", "yard" or "yards" => "yd", var x => x };
            unit = u;
        }
        return value;
    }

    private static readonly Regex FeetInchesPattern =
        new(@"^\s*(?:(?<ft>\d+(?:\.\d+)?)\s*')?\s*-?\s*(?:(?<in>\d+(?:\.\d+)?(?:\s+\d+/\d+)?|\d+/\d+)\s*"")?\s*$");

    private static readonly Regex NumberUnitPattern =
        new(@"^\s*(?<n>\d+(?:\.\d+)?(?:\s+\d+/\d+)?|\d+/\d+|\.\d+)\s*(?<u>[a-zA-Z]+)?\s*$");

    private static double? Number(string s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : null;

    // "6", "6.5", "1/2" and "6 1/2".
    private static double? Fraction(string s)
    {
        var parts = s.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        double total = 0;
        foreach (var part in parts)
        {
            int slash = part.IndexOf('/');
            if (slash < 0) { if (Number(part) is not double whole) return null; total += whole; continue; }
            if (Number(part[..slash]) is not double top || Number(part[(slash + 1)..]) is not double bottom || bottom == 0) return null;
            total += top / bottom;
        }
        return total;
    }

    /// <summary>How many segments of a polyline are arcs.</summary>
    public static int ArcCount(IReadOnlyList<double> bulges) => bulges.Count(b => b != 0 && double.IsFinite(b));

    public static string ArcText(int arcs) => arcs switch { 0 => "None", 1 => "1 arc", _ => $"{arcs} arcs" };
}
