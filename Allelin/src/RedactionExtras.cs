using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>What the document carries beside its pages that a redaction may leave behind: its embedded
/// files, and how many saved searches (index entries) it holds.</summary>
internal sealed record RedactionExtras(IReadOnlyList<EmbeddedFile> Files, int Searches)
{
    public static readonly RedactionExtras None = new([], 0);

    public string FilesLabel => "Also remove " + (Files.Count == 1 ? "the embedded file" : $"the {Files.Count} embedded files");

    public string FilesTip => string.Join("\n", Files.Select(f => f.Line));

    /// <summary>Reads {files: [{name, size, where}], searches: n} (or that as a JSON string); anything else is
    /// <see cref="None"/>.</summary>
    public static RedactionExtras Parse(JsonElement value)
    {
        try
        {
            var json = value.ValueKind == JsonValueKind.String ? value.GetString()
                : value.ValueKind == JsonValueKind.Object ? value.GetRawText() : null;
            if (string.IsNullOrEmpty(json) || JsonNode.Parse(json) is not JsonObject o) return None;
            var files = new List<EmbeddedFile>();
            foreach (var n in o["files"] as JsonArray ?? [])
                if (n is JsonObject f)
                    files.Add(new EmbeddedFile(PageTools.Str(f["name"]),
                        f["size"] is JsonValue s && s.TryGetValue<long>(out var size) ? size : 0, PageTools.Str(f["where"])));
            var searches = o["searches"] switch
            {
                JsonArray a => a.Count,
                JsonValue v when v.TryGetValue<int>(out var n) => Math.Max(0, n),
                _ => 0,
            };
            return new RedactionExtras(files, searches);
        }
        catch (JsonException)
        {
            return None;
        }
    }
}
