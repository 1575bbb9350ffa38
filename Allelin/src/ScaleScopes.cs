using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Which sheets a scale goes on: this sheet, the sheets of the same paper size (either way round),
/// or all of them; the choices offered, the count of same-size sheets, and the scripts that set a
/// scale or calibrate over the chosen sheets through the page's setScale and calibrateFrom.
/// </summary>
internal static class ScaleScopes
{
    /// <summary>Papers within a point of each other are the same size.</summary>
    private const double Tolerance = 1;

    public static IReadOnlyList<ScaleScopeChoice> Choices(int sameSize, int pageCount) =>
    [
        new(ScaleScope.Sheet, "This Sheet", true),
        new(ScaleScope.SameSize, $"Sheets of This Size ({sameSize.ToString(CultureInfo.CurrentCulture)})", sameSize > 1 && sameSize < pageCount),
        new(ScaleScope.All, $"All Sheets ({pageCount.ToString(CultureInfo.CurrentCulture)})", pageCount > 1),
    ];

    /// <summary>The sheets whose paper is this sheet's size either way round, this one included, in order.</summary>
    public static List<int> SameSizeSheets(IReadOnlyList<JsonObject> pages, int page)
    {
        if (page < 0 || page >= pages.Count) return [];
        var (w, h) = Size(pages[page]);
        return Enumerable.Range(0, pages.Count).Where(i =>
        {
            var (a, b) = Size(pages[i]);
            return i == page || (Near(a, w) && Near(b, h)) || (Near(a, h) && Near(b, w));
        }).ToList();
    }

    private static (double, double) Size(JsonObject p) => (Num(p["width"]), Num(p["height"]));

    private static double Num(JsonNode? n) => n is JsonValue v && v.TryGetValue(out double d) && double.IsFinite(d) ? d : 0;

    private static bool Near(double a, double b) => a > 0 && Math.Abs(a - b) <= Tolerance;

    /// <summary>Asks the page how many sheets share this one's size; "" when it can't tell.</summary>
    public static string SameSizeScript(int page) =>
        $"String(window.allelin.sameSizeSheets ? window.allelin.sameSizeSheets({page.ToString(CultureInfo.InvariantCulture)}).length : '')";

    /// <summary>The page's count; at least the sheet itself.</summary>
    public static int ParseSameSizeCount(string answer) =>
        int.TryParse(answer.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n > 0 ? n : 1;

    /// <summary>The script that puts the scale on the chosen sheets, one setScale per sheet.</summary>
    public static string SetScale(ScaleScope scope, int page, Scale scale) =>
        $"(function (a, p, s) {{ {Pages(scope)}.forEach(function (i) {{ a.setScale(i, s); }}); }})" +
        $"(window.allelin, {page.ToString(CultureInfo.InvariantCulture)}, {scale.ToJson().ToJsonString()});";

    /// <summary>The script that calibrates from two picked points over the chosen sheets.</summary>
    public static string CalibrateFrom(int page, IEnumerable<(double, double)> points, double length, string unit, ScaleScope scope) =>
        $"window.allelin.calibrateFrom({page.ToString(CultureInfo.InvariantCulture)}, " +
        $"{JsonSerializer.Serialize(points.Select(p => new[] { p.Item1, p.Item2 }))}, " +
        $"{length.ToString("R", CultureInfo.InvariantCulture)}, {JsonSerializer.Serialize(unit)}, {JsonSerializer.Serialize(Name(scope))});";

    /// <summary>Whether the page can put a scale on the scope's sheets itself (<see cref="SetScale"/>):
    /// the same-size sheets need its sameSizeSheets.</summary>
    public static bool Supports(ScaleScope scope, Func<string, bool> pageHas) =>
        scope != ScaleScope.SameSize || pageHas("sameSizeSheets");

    private static string Name(ScaleScope scope) => scope switch
    {
        ScaleScope.SameSize => "sameSize",
        ScaleScope.All => "all",
        _ => "sheet",
    };

    // The page's sheets for a scope, as a script expression over a (window.allelin) and p (the sheet).
    private static string Pages(ScaleScope scope) => scope switch
    {
        ScaleScope.SameSize => "(a.sameSizeSheets ? a.sameSizeSheets(p) : [p])",
        ScaleScope.All => "JSON.parse(a.getModel()).pages.map(function (_, i) { return i; })",
        _ => "[p]",
    };
}
