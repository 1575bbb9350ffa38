using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The arguments the page tools hand the page's calls, by the names the calls'
/// scripts read, and the readers of the page's answers.</summary>
internal static class PageToolsPage
{
    /// <summary>How long a long page run (sealing, writing pages) may take to answer.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);

    public static JsonObject Options(JsonObject o) => new() { ["o"] = o };

    public static JsonObject Files(JsonArray files) => new() { ["files"] = files };

    public static JsonObject PagesSpec(IReadOnlyList<int> pages, JsonObject spec) => new()
    {
        ["pages"] = new JsonArray([.. pages.Select(p => (JsonNode)p)]),
        ["spec"] = spec,
    };

    public static JsonObject ImagePagesArgs(IReadOnlyList<JsonObject> images, JsonObject o) => new()
    {
        ["images"] = new JsonArray([.. images]),
        ["o"] = o,
    };

    public static JsonObject StampAllArgs(JsonObject source, JsonObject options) => new()
    {
        ["source"] = source.DeepClone(),
        ["options"] = options,
    };

    public static JsonObject CropMarginsArgs(int page, JsonNode? rect) => new()
    {
        ["page"] = page,
        ["rect"] = rect?.DeepClone(),
    };

    /// <summary>Starts drawing a crop box; the tool to return to once it is drawn.</summary>
    public static string DrawCropCall(string? returnTool) => "drawCropBox(" + JsonSerializer.Serialize(returnTool ?? "select") + ")";

    /// <summary>Reads [papers, frames]: papers as {key, title, width, height}, frames as {width, height}.</summary>
    public static (IReadOnlyList<Paper> Papers, IReadOnlyList<SheetFrame> Frames) ParsePrepare(JsonElement value)
    {
        var node = PageTools.Node(value) as JsonArray;
        var papers = new List<Paper>();
        foreach (var p in (node?.Count > 0 ? node[0] as JsonArray : null) ?? [])
        {
            if (p is not JsonObject o || PageTools.Str(o["key"]) is not { Length: > 0 } key) continue;
            papers.Add(new Paper(key, PageTools.Str(o["title"]) is { Length: > 0 } t ? t : key,
                PageTools.Num(o["width"], 0), PageTools.Num(o["height"], 0)));
        }
        var frames = new List<SheetFrame>();
        foreach (var f in (node?.Count > 1 ? node[1] as JsonArray : null) ?? [])
            frames.Add(new SheetFrame(PageTools.Num(f?["width"], 612), PageTools.Num(f?["height"], 792)));
        return (papers, frames);
    }
}
