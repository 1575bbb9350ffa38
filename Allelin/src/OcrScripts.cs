using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The calls Recognize Text makes into the page's window.allelin.ocr: which sheets to read, one
/// tile's picture, the words read, the overlay that shows them, the automatic reading of title blocks, and
/// the sidecar handed back on load.</summary>
internal static class OcrScripts
{
    private static readonly JsonSerializerOptions Camel = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>What ocr.candidates(s, i) takes: the scope, and the sheet for the current one.</summary>
    public static JsonObject CandidatesArgs(OcrScope scope, int? index = null) => new()
    {
        ["s"] = scope switch { OcrScope.Untexted => "untexted", OcrScope.Current => "current", _ => "all" },
        ["i"] = index,
    };

    /// <summary>What printPageImage(url, index, options) takes for one tile at <paramref name="dpi"/>.</summary>
    public static JsonObject RenderArgs<T>(string url, int index, T tile, double dpi) => new()
    {
        ["url"] = url,
        ["index"] = index,
        ["options"] = new JsonObject { ["dpi"] = dpi, ["clip"] = JsonSerializer.SerializeToNode(tile, Camel), ["format"] = "png" },
    };

    /// <summary>What ocr.setWords(s, w, o) takes: the sheet, its words, and how they were read.</summary>
    public static JsonObject SetWordsArgs(OcrCandidate sheet, JsonArray words, string engine, bool region, double dpi, bool keep) => new()
    {
        ["s"] = sheet.Index,
        ["w"] = words.DeepClone(),
        ["o"] = new JsonObject { ["engine"] = engine, ["region"] = region, ["dpi"] = dpi, ["keep"] = keep },
    };

    public static string ShowOverlay(bool on) => $"window.allelin.ocr && window.allelin.ocr.showOverlay({(on ? "true" : "false")}); 0";

    public static string SetAuto(bool on) => $"window.allelin.ocr && window.allelin.ocr.setAuto({(on ? "true" : "false")}); 0";

    /// <summary>Hands the page the sidecar's text (nothing when there is none).</summary>
    public static string Preload(string? sidecar)
        => sidecar is { Length: > 0 }
            ? $"window.allelin.ocr && window.allelin.ocr.preload({JsonSerializer.Serialize(sidecar)}); 0"
            : "0";
}
