using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Redaction: marks (markups of type "redact") placed over text, areas or search results, then
/// applied — what lies under them removed — to a copy or in place. The commands' states and titles, the
/// page calls (window.allelin.redact), and the confirmation and summary wording.</summary>
internal static class Redaction
{
    public const string MarkType = "redact";

    /// <summary>The page is given ten minutes to rewrite every sheet.</summary>
    public static readonly TimeSpan ApplyTimeout = TimeSpan.FromMinutes(10);

    /// <summary>The fill colours a mark can take.</summary>
    public static readonly IReadOnlyList<RedactionColour> Colours =
        [new("Black", "#000000"), new("White", "#FFFFFF"), new("Grey", "#808080")];

    public static bool IsMark(JsonObject markup) => PageTools.Str(markup["type"]) == MarkType;

    public static IReadOnlyList<JsonObject> Marks(IEnumerable<JsonObject> markups) => markups.Where(IsMark).ToList();

    /// <summary>How many sheets the marks are on.</summary>
    public static int SheetCount(IReadOnlyList<JsonObject> marks) => marks.Select(m => PageTools.Int(m["page"], 0)).Distinct().Count();

    /// <summary>A menu item's state: a saved document open, licensed, the page able to do it, and for
    /// marking text a text selection; Apply needs a mark to apply.</summary>
    public static bool Enabled(RedactionItem item, bool open, bool licensed, bool pageCan, bool selectedText, int marks)
        => open && licensed && pageCan && item switch
        {
            RedactionItem.MarkText => selectedText,
            RedactionItem.Apply => marks > 0,
            _ => true,
        };

    public static string ApplyMenuTitle(int marks) => marks == 0 ? "Apply Redactions…" : $"Apply {SetText.Plural(marks, "Redaction")}…";

    /// <summary>The page's answer to the detect script: markText, count, apply (then markSearch), as JSON
    /// booleans; anything else is off.</summary>
    public static (bool Text, bool Count, bool Apply) ParseDetect(string raw)
    {
        var flags = Flags(raw);
        return (flags.ElementAtOrDefault(0), flags.ElementAtOrDefault(1), flags.ElementAtOrDefault(2));
    }

    public static bool ParseHasMarkSearch(string raw) => Flags(raw).ElementAtOrDefault(3);

    private static bool[] Flags(string raw)
    {
        try
        {
            return JsonNode.Parse(raw) is JsonArray a
                ? a.Select(n => n is JsonValue v && v.TryGetValue<bool>(out var b) && b).ToArray() : [];
        }
        catch (JsonException) { return []; }
    }

    /// <summary>The text hits of the open document that marking can cover (markup and symbol hits can't).</summary>
    public static int SearchHitCount(SearchState search, string? openKey)
        => search.Shown ? search.Hits.Count(h => !h.IsMarkup && !h.IsVisual && (h.Key.Length == 0 || h.Key == openKey)) : 0;

    public static bool MarkSearchEnabled(bool open, bool licensed, bool pageCan, int hits) => open && licensed && pageCan && hits > 0;

    public static string MarkSearchMenuTitle(int hits)
        => hits > 0 ? $"Mark {SetText.Plural(hits, "Search Result")} for Redaction" : "Mark Search Results for Redaction";

    public static PaletteEntry MarkSearchPaletteEntry(int hits, bool on, Action run)
        => new(PaletteKind.Menu, "redact-search", MarkSearchMenuTitle(hits), "Edit  ›  Redaction", run) { Enabled = on, Glyph = "edit-find-symbolic" };

    /// <summary>What the page's markSearch(q, o, s) takes: the query, the search's options and the marks' style.</summary>
    public static JsonObject MarkSearchArgs(string query, SearchOptions options, JsonObject style) => new()
    {
        ["q"] = query,
        ["o"] = options.ToJson(),
        ["s"] = style.DeepClone(),
    };

    /// <summary>How many marks the page's answer says it made.</summary>
    public static int MarkedCount(JsonElement answer) => answer.ValueKind switch
    {
        JsonValueKind.Number => answer.TryGetInt32(out var n) ? Math.Max(0, n) : 0,
        JsonValueKind.Object => Math.Max(0, PageMessage.Int(answer, "marked")),
        JsonValueKind.String => int.TryParse(answer.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) ? Math.Max(0, s) : 0,
        _ => 0,
    };

    /// <summary>The style marks are made with: the tool's own, with the defaults the page fills in.</summary>
    public static JsonObject MarkStyle(JsonObject style) => (JsonObject)style.DeepClone();

    public static string MarkTextScript(JsonObject style) => $"window.allelin.redact.markText({style.ToJsonString()}); 0";

    public static string MarkAreaScript(JsonObject style) => $"window.allelin.redact.markArea({style.ToJsonString()}); 0";

    /// <summary>The copy's suggested name: "plan (redacted).pdf" for "plan.pdf".</summary>
    public static string CopyName(string path) => Path.GetFileNameWithoutExtension(path) + " (redacted).pdf";

    /// <summary>".pdf" is added when the name lacks it and no file of that exact name exists.</summary>
    public static string WithPdfExtension(string path)
        => path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || File.Exists(path) ? path : path + ".pdf";

    /// <summary>Why a copy can't be written under that name: it is the document itself, or a document open
    /// in a window (writing there would change the file behind it); null when it can.</summary>
    public static string? CopyNameProblem(string copy, string document, Func<string, bool> isOpen)
        => AppSettings.SamePath(copy, document) ? "The copy can't replace the open document. Choose another name, or choose to replace the document."
            : isOpen(copy) ? "\"" + Path.GetFileName(copy) + "\" is open. Choose another name for the copy."
            : null;

    /// <summary>What the page's redact.apply(o) takes.</summary>
    public static JsonObject ApplyArgs(RedactionChoice choice) => new() { ["o"] = choice.Options() };

    public static string ConfirmTitle(int marks, int sheets)
        => $"Apply {SetText.Plural(marks, "redaction")} on {SetText.Plural(sheets, "sheet")}?";

    /// <summary>What applying does, and what the document carries that a redaction can leave behind.</summary>
    public static string ConfirmText(RedactionExtras extras)
    {
        var text = "The text, images and drawing under each mark are removed for good, and the mark is painted in its place. This can't be undone in the file written.";
        if (extras.Files.Count > 0)
            text += "\n\nThe document has " + SetText.Plural(extras.Files.Count, "embedded file") + ", which the marks don't reach.";
        if (extras.Searches > 0)
            text += "\n\nIts saved search index is removed, so the removed words can't be found through it.";
        return text;
    }

    public static string FailedBody(string error) => "Nothing was changed. " + error;

    public static string SummaryTitle(RedactionChoice choice) => choice.Replace ? "Redactions applied" : "Redacted copy saved";

    /// <summary>What was removed, from where, and what became of the original.</summary>
    public static string SummaryBody(RedactionReport report, RedactionChoice choice, ReplacePlan plan)
    {
        var removed = new List<string>();
        if (report.Text > 0) removed.Add(SetText.Plural(report.Text, "text item"));
        if (report.Images > 0) removed.Add(SetText.Plural(report.Images, "image"));
        if (report.Paths > 0) removed.Add(SetText.Plural(report.Paths, "drawing path"));
        var body = $"{SetText.Plural(report.Marks, "mark")} on {SetText.Plural(report.Sheets, "sheet")} applied"
            + (removed.Count > 0 ? "; removed: " + string.Join(", ", removed) + "." : "; nothing lay under them.");
        if (choice.RemoveMetadata) body += report.Metadata ? "\nThe document's metadata was removed." : "\nThe document had no metadata to remove.";
        if (choice.RemoveEmbeddedFiles && report.Files > 0) body += "\n" + SetText.Plural(report.Files, "embedded file") + " removed.";
        if (choice.Replace)
            body += plan.BackedUp ? "\n\n\"" + Path.GetFileName(plan.Path) + "\" was replaced; its backup keeps the original."
                : "\n\n\"" + Path.GetFileName(plan.Path) + "\" was replaced.";
        else body += "\n\nThe open document is unchanged.";
        return body;
    }
}
