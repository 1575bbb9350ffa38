using System.Globalization;

namespace Allelin;

/// <summary>The words of site items, photos and the site report: the pictures taken, the photo sizes, the
/// report sheet's choices, and the notes when a report is written.</summary>
internal static class SitePhotosText
{
    /// <summary>The pictures a photo can be made from, as file patterns.</summary>
    public static readonly IReadOnlyList<string> Patterns = ["*.jpg", "*.jpeg", "*.png", "*.gif", "*.webp", "*.bmp", "*.tif", "*.tiff"];

    /// <summary>The sizes photos on markups are kept at.</summary>
    public static readonly IReadOnlyList<(string Size, string Label)> SizeChoices =
        [("smaller", "Smaller (2000 pixels on the long side)"), ("full", "Full size")];

    public static string SizeAskBody(string settings)
        => "Photos from a phone are large; at 2000 pixels on their long side they stay sharp on a sheet and keep the file small. "
           + $"You can change this later in {settings}.";

    public static string PhotosCount(int photos) => photos == 0 ? "No photos" : SetText.Plural(photos, "photo");

    public static string ItemHeading(string label, string sheet)
        => (label.Length > 0 ? "Site item " + label : "Site item") + (sheet.Length > 0 ? " on " + sheet : "");

    /// <summary>Which items the report covers, with how many each holds.</summary>
    public static IReadOnlyList<(string Key, string Label)> ScopeChoices(IReadOnlyDictionary<string, int> counts)
    {
        string N(string key) => counts.TryGetValue(key, out var n) ? " (" + n.ToString(CultureInfo.InvariantCulture) + ")" : "";
        return [("all", "Every site item" + N("all")), ("list", "The items in the Markups list" + N("list")), ("selection", "The selected items" + N("selection"))];
    }

    public static readonly IReadOnlyList<(string Key, string Label)> GroupChoices =
        [("sheet", "By sheet"), ("status", "By status"), ("visit", "By site visit"), ("none", "In one list")];

    public static readonly IReadOnlyList<(string Key, string Label)> PageChoices =
        [("letter", "Letter"), ("a4", "A4"), ("tabloid", "Tabloid"), ("a3", "A3")];

    public static readonly IReadOnlyList<(string Key, string Label)> PhotoChoices =
        [("small", "Small (3 a row)"), ("medium", "Medium (2 a row)"), ("large", "Large (1 a row)")];

    /// <summary>"Site report 2026-10-13 - plan.pdf".</summary>
    public static string FileName(string path, DateTime day)
        => "Site report " + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " - " + Path.GetFileNameWithoutExtension(path) + ".pdf";

    public static string DoneBody(string name, int items, int photos, int pages)
        => $"“{name}”: {SetText.Plural(items, "item")} with {SetText.Plural(photos, "photo")} on {SetText.Plural(pages, "page")}.";
}
