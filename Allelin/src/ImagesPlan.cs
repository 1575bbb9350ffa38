using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The page's plan for Export Sheets as Images: one file name per sheet.</summary>
internal sealed class ImagesPlan
{
    public sealed record Item(int Page, string Name);

    public IReadOnlyList<Item> Items { get; }

    private ImagesPlan(IReadOnlyList<Item> items) => Items = items;

    /// <summary>Reads [{page, name}] or {items: [...]}; names that would leave the folder are dropped.</summary>
    public static ImagesPlan Parse(JsonElement value)
    {
        var node = PageTools.Node(value);
        var list = (node as JsonArray) ?? (node?["items"] as JsonArray) ?? [];
        var items = new List<Item>();
        foreach (var entry in list.OfType<JsonObject>())
        {
            var name = Path.GetFileName(PageTools.Str(entry["name"]));
            if (name.Length > 0) items.Add(new(PageTools.Int(entry["page"], items.Count), name));
        }
        return new ImagesPlan(items);
    }

    /// <summary>The first name, how many files, and the first sheet's size in pixels.</summary>
    public string NamesLine(SheetFrame? first, int count, int dpi)
    {
        if (Items.Count == 0) return count == 0 ? "No sheets chosen." : "";
        var line = count > 1
            ? string.Create(CultureInfo.InvariantCulture, $"{Items[0].Name} and {count - 1} more")
            : Items[0].Name;
        if (first is not null)
            line += string.Create(CultureInfo.InvariantCulture,
                $", {Math.Round(first.Width / 72 * dpi)} × {Math.Round(first.Height / 72 * dpi)} pixels");
        return line;
    }

    public IEnumerable<string> Paths(string folder) => Items.Select(i => Path.Combine(folder, i.Name));

    /// <summary>Each sheet with the address its file is written to.</summary>
    public JsonArray RunPages(string folder, Func<string, string> register) =>
        [.. Items.Select(i => (JsonNode)new JsonObject
        {
            ["page"] = i.Page,
            ["name"] = i.Name,
            ["url"] = register(Path.Combine(folder, i.Name)),
        })];

    public static string ReplaceTitle(int count) => count == 1 ? "Replace the existing picture?" : "Replace the existing pictures?";

    public static string ReplaceBody(IReadOnlyList<string> existing, string folder) =>
        (existing.Count == 1
            ? existing[0] + " is already in " + PageTools.ShortPath(folder) + "."
            : string.Create(CultureInfo.InvariantCulture, $"{existing.Count} of the pictures ({existing[0]}, …) are already in {PageTools.ShortPath(folder)}."))
        + " Replacing writes over them.";
}
