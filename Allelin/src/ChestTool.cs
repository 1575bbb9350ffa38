using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>One tool of the Tool Chest as the manager edits it: its stored entry and the fields read from it.</summary>
internal sealed class ChestTool
{
    public ChestTool(JsonObject entry) => Entry = entry;

    /// <summary>The stored entry (a tool preset), without its "set" key.</summary>
    public JsonObject Entry { get; }

    /// <summary>The entry's name, else its tool's type.</summary>
    public string Name => Text("name") is { Length: > 0 } name ? name : TypeName;

    public string Subject => Text("subject");
    public string Comment => Text("comment");
    public string TypeName => Text("type");

    /// <summary>The preset behind the tool, or null when its entry names no drawing tool.</summary>
    public ToolPreset? Preset => ToolPreset.Parse(Entry.ToJsonString());

    private string Text(string key) => Entry[key] is JsonValue v && v.TryGetValue(out string? s) ? s : "";
}
