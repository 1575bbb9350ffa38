using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Set as Default and Reset Defaults: a selected markup's look (the page's toolStyleFrom gives
/// <c>{ type, style }</c>) becomes its tool's look for new markups, or the tool goes back to how it
/// starts (or to a firm standard's look for it).
/// </summary>
internal static class ToolStyleDefault
{
    public static readonly TimeSpan NoteTime = TimeSpan.FromSeconds(6);

    /// <summary>Where a markup sits and how it is worded is its own: a tool's look never carries these.</summary>
    private static readonly string[] OwnKeys = ["labelOffset", "dimOffset", "rotation"];

    /// <summary>Asks the page for a markup's look as its tool's (the selected one's without an id).</summary>
    public static string FromExpression(string? id) =>
        id is null ? EditOps.ToolStyleExpression : Js.Value(EditOps.ToolStyleFunction, id);

    /// <summary>The tool and look the page answered; null unless it names a tool that makes markups.</summary>
    public static (string, JsonObject)? Parse(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is JsonObject o && Markup.Text(o, "type") is { Length: > 0 } type
                && Tools.CreatesMarkups(type) && o["style"] is JsonObject style)
                return (type, (JsonObject)style.DeepClone());
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>The tool's stored look with the new one laid over it, less what belongs to one markup only.</summary>
    public static JsonObject ForStorage(JsonObject? current, JsonObject style)
    {
        var merged = Styles.Merge(current, style);
        foreach (var key in OwnKeys) merged.Remove(key);
        return merged;
    }

    /// <summary>The tool's look for this session: merged as the stored one is, so an earlier session edit
    /// doesn't hide the new look.</summary>
    public static JsonObject ForSession(JsonObject? current, JsonObject style) => ForStorage(current, style);

    /// <summary>What Reset stores: the firm standard's look for the tool when it has one, else nothing.</summary>
    public static JsonObject? ResetStorage(JsonObject? standardEntry) =>
        standardEntry?["style"] is JsonObject style ? (JsonObject)style.DeepClone() : null;

    public static string ResetExpression(string tool, JsonObject? stored) => Js.Value("resetToolStyle", tool, stored);

    /// <summary>The tool whose look the row sets: the one every selected markup is made with, when it makes markups.</summary>
    public static string? ToolOf(IReadOnlyList<JsonObject> selected) =>
        selected.Select(Markup.Type).Distinct(StringComparer.Ordinal).ToList() is [var type] && Tools.CreatesMarkups(type) ? type : null;

    public static string UpdatedNote(string tool) => $"New {Title(tool)} markups look like this one";

    public static string ResetNote(string tool) => $"{Title(tool)} is back to its starting look";

    private static string Title(string tool) => Tools.Find(tool)?.Title ?? tool;
}
