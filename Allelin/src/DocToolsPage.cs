using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The arguments the document tools hand the page's calls, by the names the calls'
/// scripts read, and the readers of their answers.</summary>
internal static class DocToolsPage
{
    /// <summary>How long a document tool's page run may take.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(30);

    /// <summary>The sources as served addresses, in order, and the options.</summary>
    public static JsonObject CombineArgs(IReadOnlyList<string> files, Func<string, string> register, JsonObject options) => new()
    {
        ["sources"] = new JsonArray([.. files.Select(f => (JsonNode)register(f))]),
        ["options"] = options,
    };

    public static JsonObject ReduceRunArgs(JsonObject options) => new() { ["options"] = options };

    /// <summary>The address the reduced file is written to; null writes over the document.</summary>
    public static JsonObject ReduceWriteArgs(string? url) => new() { ["url"] = url };

    /// <summary>The spec and the preview's width in pixels.</summary>
    public static JsonObject PreviewArgs(JsonObject spec) => new() { ["spec"] = spec, ["width"] = 480 };

    public static JsonObject HeadersArgs(JsonObject spec) => new() { ["spec"] = spec };

    /// <summary>Whether a reply object has the flag set.</summary>
    public static bool Flag(JsonObject? reply, string name) => PageTools.Bool(reply?[name], false);

    /// <summary>A preview's picture: the reply is a PNG as a data URL or as base64; null otherwise.</summary>
    public static byte[]? PreviewPng(JsonElement value)
    {
        var text = value.ValueKind == JsonValueKind.String ? value.GetString()
            : value.ValueKind == JsonValueKind.Object && value.TryGetProperty("png", out var png) && png.ValueKind == JsonValueKind.String ? png.GetString()
            : null;
        if (string.IsNullOrEmpty(text)) return null;
        var comma = text.StartsWith("data:", StringComparison.Ordinal) ? text.IndexOf(',') : -1;
        try { return Convert.FromBase64String(text[(comma + 1)..]); }
        catch (FormatException) { return null; }
    }
}
