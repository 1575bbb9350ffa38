/*
 * Holds the choices of the Split Document dialog and checks them. LocalProblem tests the name
 * start and the chosen mode's input against the sheet count before the page is asked. ToPage sends
 * all four choices to the page, while ToStored keeps only mode, ranges and count. FromStored
 * refills the name start from the current document's name.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>What Split Document asks: how to split (ranges, every n sheets, top bookmarks,
/// label prefix), and the names' start.</summary>
internal sealed class SplitOptions
{
    /// <summary>The modes' titles, in <see cref="SplitMode"/> order.</summary>
    public static readonly IReadOnlyList<(string, SplitMode)> Modes =
    [
        ("Sheet ranges", SplitMode.Ranges),
        ("Every few sheets", SplitMode.Every),
        ("Top-level bookmarks", SplitMode.Bookmarks),
        ("Sheet name prefix (A, S, M…)", SplitMode.Prefix),
    ];

    /// <summary>
    /// A new instance splits every single sheet into its own file until told otherwise.
    /// </summary>
    public SplitMode Mode { get; init; } = SplitMode.Every;
    public string Ranges { get; init; } = "";
    public int Every { get; init; } = 1;
    /// <summary>
    /// Empty until set; LocalProblem refuses a blank or whitespace-only start.
    /// </summary>
    public string Base { get; init; } = "";

    public bool ShowsRanges => Mode == SplitMode.Ranges;
    public bool ShowsEvery => Mode == SplitMode.Every;

    /// <summary>The typed count; 0 when it is not a whole number.</summary>
    public static int ParseEvery(string text) =>
        int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>The document's name without its extension.</summary>
    public static string BaseOf(string path) => Path.GetFileNameWithoutExtension(path);

    /// <summary>A problem found without the page, or null.</summary>
    public string? LocalProblem(int pageCount)
    {
        if (Base.Trim().Length == 0) return "Type how the file names start.";
        if (Base.IndexOfAny(['/', '\\', ':', '*', '?', '"', '<', '>', '|']) >= 0)
            return "File names can't hold / \\ : * ? \" < > or |.";
        if (Mode == SplitMode.Every)
        {
            if (Every < 1) return "Type how many sheets go in each file.";
            // With 10 sheets, an Every of 10 or more would make one file, so it is refused; with 1
            // sheet, every count is refused.
            if (Every >= pageCount) return "That puts every sheet in one file. Choose fewer sheets per file.";
        }
        // Bookmarks and Prefix have no local check here; their answer comes from the page.
        if (Mode == SplitMode.Ranges) return RangesProblem(Ranges, pageCount);
        return null;
    }

    /// <summary>Whether "1-3, 4-6, 7-" reads as ranges within the document, and if not, why.</summary>
    public static string? RangesProblem(string text, int pageCount)
    {
        // Blank pieces are dropped, so "1-3, ,4" reads as two parts.
        var parts = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return "Type the sheet ranges, such as 1-3, 4-6, 7-.";
        foreach (var part in parts)
        {
            // Only the first dash splits a part: "4" is sheet 4 alone, "7-" runs to the last
            // sheet, "-3" fails on its empty start, and "2-5-6" fails on "5-6".
            var dash = part.IndexOf('-');
            var first = dash < 0 ? part : part[..dash].Trim();
            var last = dash < 0 ? part : part[(dash + 1)..].Trim();
            if (!int.TryParse(first, NumberStyles.None, CultureInfo.InvariantCulture, out var from)
                || (last.Length > 0 && !int.TryParse(last, NumberStyles.None, CultureInfo.InvariantCulture, out _)))
                return "“" + part + "” isn't a sheet range.";
            // Parse cannot throw here, since TryParse already accepted a non-empty last.
            var to = last.Length == 0 ? pageCount : int.Parse(last, CultureInfo.InvariantCulture);
            // Each range is checked alone, not against the others; with 10 sheets, "0-2", "3-11"
            // and "5-4" are refused.
            if (from < 1 || to > pageCount || from > to)
                return string.Create(CultureInfo.InvariantCulture,
                    $"“{part}” isn't within sheets 1 to {pageCount}.");
        }
        return null;
    }

    /// <summary>
    /// The mode goes as its lowercase enum name, and the name start is trimmed.
    /// </summary>
    public JsonObject ToPage() => new()
    {
        ["mode"] = Mode.ToString().ToLowerInvariant(),
        ["ranges"] = Ranges,
        ["every"] = Every,
        ["base"] = Base.Trim(),
    };

    /// <summary>The remembered choices; the names always start from this document's name.</summary>
    public static SplitOptions FromStored(JsonObject? stored, string baseName) => new()
    {
        Mode = Enum.TryParse<SplitMode>(PageTools.Str(stored?["mode"]), true, out var mode) ? mode : SplitMode.Every,
        Ranges = PageTools.Str(stored?["ranges"]),
        Every = Math.Max(1, PageTools.Int(stored?["every"], 1)),
        Base = baseName,
    };

    /// <summary>
    /// The name start is not stored, so FromStored always takes it from the document.
    /// </summary>
    public JsonObject ToStored() => new()
    {
        ["mode"] = Mode.ToString().ToLowerInvariant(),
        ["ranges"] = Ranges,
        ["every"] = Every,
    };
}
