using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Rasterize Sheets' choices: which sheets (this, the selected, all, or a typed range), the
/// whole sheet or a dragged region, the resolution and quality, and whether the sheets are
/// replaced or a copy is written. The choices but the sheets themselves are remembered.
/// </summary>
internal sealed class RasterizeModel
{
    /// <summary>What is remembered between runs.</summary>
    public sealed record Stored(int Dpi, int Quality, bool Replace);

    private readonly int _here;
    private readonly int _total;
    private readonly IReadOnlyList<int> _selected;
    private (int Page, JsonObject Rect)? _region;

    public RasterizeModel(int here, int total, IReadOnlyList<int> selected, Stored stored, string note)
    {
        _here = here;
        _total = total;
        _selected = selected;
        var choices = new List<(RasterizeSheets, string)> { (RasterizeSheets.This, "This Sheet") };
        if (selected.Count > 1)
            choices.Add((RasterizeSheets.Selected, string.Create(CultureInfo.InvariantCulture, $"Selected Sheets ({selected.Count})")));
        choices.Add((RasterizeSheets.All, string.Create(CultureInfo.InvariantCulture, $"All Sheets ({total})")));
        choices.Add((RasterizeSheets.Range, "Sheets…"));
        SheetChoices = choices;
        Sheets = selected.Count > 1 ? RasterizeSheets.Selected : RasterizeSheets.This;
        Dpi = stored.Dpi;
        Quality = stored.Quality;
        Replace = stored.Replace;
        HeavyLine = note;
    }

    public IReadOnlyList<(RasterizeSheets, string)> SheetChoices { get; }
    public RasterizeSheets Sheets { get; set; }
    public string Range { get; set; } = "";
    public bool UseRegion { get; set; }
    public int Dpi { get; set; }
    public int Quality { get; set; }
    public bool Replace { get; set; }
    public string HeavyLine { get; set; }
    public string RegionLine { get; private set; } = "";

    public bool ShowsRange => Sheets == RasterizeSheets.Range;
    public int DpiIndex => Math.Max(0, RasterizeText.Dpis.ToList().IndexOf(Dpi));
    public int QualityIndex => Math.Max(0, RasterizeText.Qualities.ToList().FindIndex(q => q.Item1 == Quality));
    public string ActionTitle => Replace ? "Rasterize" : "Save Copy…";

    public RasterizeSheets SheetKindAt(int index) =>
        index >= 0 && index < SheetChoices.Count ? SheetChoices[index].Item1 : RasterizeSheets.This;

    public int SheetIndex(RasterizeSheets kind) => Math.Max(0, SheetChoices.ToList().FindIndex(c => c.Item1 == kind));

    /// <summary>The remembered choices, and a note when one of them is no longer offered.</summary>
    public static (Stored Stored, string Note) FromStored(JsonObject? json)
    {
        var dpi = PageTools.Int(json?["dpi"], 150);
        var quality = PageTools.Int(json?["quality"], 90);
        var note = "";
        if (!RasterizeText.Dpis.Contains(dpi)) { dpi = 150; note = "The resolution used last is no longer offered; 150 dpi is chosen."; }
        if (!RasterizeText.Qualities.Any(q => q.Item1 == quality)) quality = 90;
        return (new Stored(dpi, quality, PageTools.Bool(json?["replace"], false)), note);
    }

    public JsonObject ToStored() => new() { ["dpi"] = Dpi, ["quality"] = Quality, ["replace"] = Replace };

    /// <summary>The region dragged on a sheet; only that sheet is rasterized then.</summary>
    public void SetRegion(int page, JsonObject? rect, string label)
    {
        if (rect is null) return;
        _region = (page, (JsonObject)rect.DeepClone());
        UseRegion = true;
        RegionLine = "The area dragged on " + label;
    }

    /// <summary>The heavy sheets found become the typed range.</summary>
    public void ApplyHeavy(RasterizeHeavy heavy)
    {
        if (heavy.Pages.Count == 0)
        {
            HeavyLine = "No sheet is slow to draw.";
            return;
        }
        Sheets = RasterizeSheets.Range;
        Range = string.Join(", ", heavy.Pages.Order().Select(p => (p + 1).ToString(CultureInfo.InvariantCulture)));
        HeavyLine = heavy.Pages.Count == 1 ? "1 sheet is slow to draw." :
            string.Create(CultureInfo.InvariantCulture, $"{heavy.Pages.Count} sheets are slow to draw.");
    }

    /// <summary>What the page's rasterize takes; null with the reason when the choices don't
    /// make a run.</summary>
    public JsonObject? ToPage(out string? error)
    {
        error = null;
        if (UseRegion && _region is null) { error = "Drag the area to rasterize first."; return null; }
        IReadOnlyList<int>? pages = UseRegion ? [_region!.Value.Page] : Sheets switch
        {
            RasterizeSheets.Selected => _selected,
            RasterizeSheets.All => Enumerable.Range(0, _total).ToList(),
            RasterizeSheets.Range => ParseRange(Range, _total, out error),
            _ => [_here],
        };
        if (pages is null) return null;
        return new JsonObject
        {
            ["pages"] = new JsonArray([.. pages.Select(p => (JsonNode)p)]),
            ["dpi"] = Dpi,
            ["quality"] = Quality,
            ["replace"] = Replace,
            ["region"] = UseRegion ? _region!.Value.Rect.DeepClone() : null,
        };
    }

    /// <summary>"1-3, 5" as 0-based sheets in order, each once; null with the reason when it
    /// doesn't read or leaves the document.</summary>
    public static IReadOnlyList<int>? ParseRange(string text, int total, out string? error)
    {
        error = null;
        var pages = new SortedSet<int>();
        foreach (var part in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var dash = part.IndexOf('-');
            var a = dash < 0 ? part : part[..dash].Trim();
            var b = dash < 0 ? part : part[(dash + 1)..].Trim();
            if (!int.TryParse(a, NumberStyles.None, CultureInfo.InvariantCulture, out var from)
                || !int.TryParse(b.Length == 0 ? total.ToString(CultureInfo.InvariantCulture) : b, NumberStyles.None, CultureInfo.InvariantCulture, out var to)
                || from < 1 || to > total || from > to)
            {
                error = string.Create(CultureInfo.InvariantCulture, $"“{part}” isn't a range of sheets 1 to {total}.");
                return null;
            }
            for (var p = from; p <= to; p++) pages.Add(p - 1);
        }
        if (pages.Count == 0) { error = "Type the sheets, such as 1-3, 5."; return null; }
        return [.. pages];
    }
}
