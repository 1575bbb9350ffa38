using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Placing a page of another PDF on the sheet as a drawing. The renderer reads the file
/// at the given address and reports its pages; a placement is then made from one of them.
/// </summary>
internal static class PlacePdf
{

    public const string MenuTitle = "Place PDF…";
    public const string ContextTitle = "Place PDF Here…";
    public const string ToolTip =
        "Lay a page of another PDF over this sheet as a drawing you can move, scale, turn, fade and tint";
    public const string DialogTitle = "Place PDF";
    public const string MatchTitle = "Match the sheet's scale";

    /// <summary>Probes the file and returns its pages and scales. No placement is made.</summary>
    public const string ProbeBody = "return await window.allelin.placed.probe(url)";

    /// <summary>
    /// Places a page of the file. Options: <c>page</c>, <c>matchScale</c>, <c>name</c>, and
    /// <c>atClient</c> for where a dropped file lands.
    /// </summary>
    public const string PlaceBody = "return await window.allelin.placed.place(url, options)";

    /// <summary>Matches the <c>function</c> member of a rejection from the renderer.</summary>
    public const string Function = "placed.probe";

    /// <summary>The names of the functions the renderer offers, each prefixed with "placed.".</summary>
    public const string FunctionNamesScript =
        "(window.allelin && window.allelin.placed ? Object.keys(window.allelin.placed)" +
        ".filter(function (k) { return typeof window.allelin.placed[k] === 'function'; })" +
        ".map(function (k) { return 'placed.' + k; }) : [])";

    public const string Unreadable = "The file has no pages that can be read.";

    /// <summary>Probe arguments.</summary>
    public static JsonObject ProbeArgs(string url) =>
        new() { ["url"] = url };

    /// <summary>
    /// Place arguments. <paramref name="x"/> and <paramref name="y"/> give where a dropped
    /// file lands; both must be given for it to be sent.
    /// </summary>
    public static JsonObject PlaceArgs(
        string url,
        int page,
        bool match,
        string name,
        double? x = null,
        double? y = null)
    {
        JsonObject options = new()
        {
            ["page"] = page,
            ["matchScale"] = match,
            ["name"] = name,
        };

        // A lone coordinate is dropped, so atClient is sent only as a full pair.
        if (x is double px && y is double py)
        {
            options["atClient"] = new JsonArray { px, py };
        }

        return new JsonObject { ["url"] = url, ["options"] = options };
    }

    /// <summary>
    /// Reads a probe: every page's size and scale, and the sheet's.
    /// </summary>
    public static Probe? ParseProbe(JsonElement value)
    {
        try
        {
            // The renderer may reply with the object itself or with a JSON string holding it. Both
            // are turned into text and parsed again.
            string? text = value.ValueKind == JsonValueKind.String
                ? value.GetString() : value.GetRawText();

            // A reply with no pages array, or an empty one, counts as unreadable, the same as
            // malformed JSON.
            if (string.IsNullOrEmpty(text) || JsonNode.Parse(text) is not JsonObject root
                || root["pages"] is not JsonArray list || list.Count == 0)
            {
                return null;
            }

            // Entries that are not objects are skipped, so a list index may not match the file's
            // page number. Missing w or h reads as 0. A missing mpp leaves the page unable to
            // match the sheet.
            List<PageInfo> pages = [.. list.OfType<JsonObject>().Select(p => new PageInfo(
                Num(p["w"]) ?? 0,
                Num(p["h"]) ?? 0,
                Str(p["scale"]),
                Num(p["mpp"])))];

            // With no sheet object, the sheet's name and mpp are null and it counts as
            // uncalibrated.
            JsonObject? sheet = root["sheet"] as JsonObject;

            return new Probe(
                pages,
                Str(sheet?["name"]),
                Num(sheet?["mpp"]),
                sheet is not null && sheet["calibrated"]?.GetValueKind() == JsonValueKind.True);
        }
        catch (JsonException)
        {
            // Malformed text gives null, the same as a reply with no pages.
            return null;
        }
    }

    /// <summary>One page in the list: its number, its printed size, and its scale.</summary>
    public static string PageTitle(int i, PageInfo p, bool metric)
    {
        // Sizes come in points at 72 to the inch. For example, 595 × 842 gives "210 × 297 mm", and
        // 612 × 792 gives "8.5 × 11 in" in the current culture.
        string size = metric
            ? $"{Math.Round(p.W / 72d * 25.4)} × {Math.Round(p.H / 72d * 25.4)} mm"
            : $"{Math.Round(p.W / 72d, 1).ToString(System.Globalization.CultureInfo.CurrentCulture)} × {Math.Round(p.H / 72d, 1).ToString(System.Globalization.CultureInfo.CurrentCulture)} in";

        // A null or empty scale adds nothing after the size.
        string scale = p.Scale is { Length: > 0 } ? ", " + p.Scale : "";
        // i counts from zero but is shown counting from one.
        return $"Page {i + 1}  ({size}{scale})";
    }

    /// <summary>
    /// What the size note says about the page that is checked: which scale it is drawn
    /// at, which scale the sheet is, and what that makes the size.
    /// </summary>
    public static string ScaleNote(Probe p, int i)
    {
        // This covers an index out of range, an uncalibrated sheet, and a missing, zero or
        // negative mpp on either side.
        if (!p.CanMatch(i))
        {
            return "It goes in at its true size (100 %). Once it is placed, drag a corner to scale it.";
        }

        // The percent is the page's mpp over the sheet's. A page at 0.05 on a sheet at 0.1 is
        // placed at 50 %.
        PageInfo page = p.Pages[i];
        return
            $"The page is drawn at {page.Scale ?? "its own scale"}, this sheet at {p.SheetScale ?? "its scale"}: "
            + $"matching places it at {Math.Round(p.MatchPercent(i), 1).ToString(System.Globalization.CultureInfo.CurrentCulture)} % so their lengths agree. "
            + "Otherwise it goes in at its true size (100 %).";
    }

    /// <summary>Title of the failure dialog after a file is dropped.</summary>
    public static string FailedTitle(string file) => "Couldn't place \"" + file + "\"";

    /// <summary>
    /// A value that does not read as a number gives null, which the page size turns into 0.
    /// </summary>
    private static double? Num(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<double>(out double d) ? d : null;

    /// <summary>
    /// A value that is not a string gives null, so a numeric scale is ignored.
    /// </summary>
    private static string? Str(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<string>(out string? s) ? s : null;

    /// <summary>A page the file carries, and its scale if its creator printed one.</summary>
    public sealed record PageInfo(double W, double H, string? Scale, double? Mpp);

    /// <summary>
    /// What the file is and what it is to go on, as the renderer reported it.
    /// </summary>
    public sealed record Probe(
        IReadOnlyList<PageInfo> Pages,
        string? SheetScale,
        double? SheetMpp,
        bool Calibrated)
    {
        /// <summary>Whether the page can be drawn at the sheet's scale rather than its own.</summary>
        public bool CanMatch(int i) =>
            i >= 0 && i < Pages.Count && Calibrated
            && SheetMpp is > 0 && Pages[i].Mpp is > 0;

        /// <summary>The size, in percent, that makes the page's lengths agree with the sheet's.</summary>
        public double MatchPercent(int i) =>
            CanMatch(i) ? Pages[i].Mpp!.Value / SheetMpp!.Value * 100d : 100d;

        /// <summary>Whether the dialog must be asked at all.</summary>
        public bool NeedsChoice => Pages.Count > 1 || CanMatch(0);
    }
}
