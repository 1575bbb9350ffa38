using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Exporting a Tool Chest set as a Revu tool set (.btx): the drawing view writes the file
/// (exportToolSet(entries, { title })) and answers <c>{ data, tools, skipped }</c>, data being the
/// file as base64 and skipped the tools it couldn't express, each <c>{ name, reason }</c>.
/// </summary>
internal static class ToolSetExport
{
    public sealed record Result(bool Ok, string? Error, int Tools, IReadOnlyList<SkippedTool> Skipped, string Data)
    {
        public byte[] FileBytes() => Convert.FromBase64String(Data);
    }

    public static JsonObject Args(IEnumerable<JsonObject> entries, string title) => new()
    {
        ["entries"] = new JsonArray(entries.Select(e => (JsonNode)e.DeepClone()).ToArray()),
        ["title"] = title,
    };

    public static Result Parse(PageCallResult answer)
    {
        if (!answer.Ok) return new(false, answer.Error.Length > 0 ? answer.Error : "The drawing view couldn't write the tool set.", 0, [], "");
        JsonElement v = answer.Value;
        var skipped = Skipped(v);
        string data = RfiRules.Str(v, "data");
        try { Convert.FromBase64String(data); }
        catch (FormatException) { data = ""; }
        if (data.Length == 0) return new(false, "The drawing view gave no tool set back.", 0, skipped, "");
        return new(true, null, RfiRules.Int(v, "tools"), skipped, data);
    }

    internal static List<SkippedTool> Skipped(JsonElement v) =>
        v.ValueKind == JsonValueKind.Object && v.TryGetProperty("skipped", out var s) && s.ValueKind == JsonValueKind.Array
            ? s.EnumerateArray().Select(t => new SkippedTool(RfiRules.Str(t, "name"), RfiRules.Str(t, "reason"))).ToList()
            : [];

    /// <summary>A set's title as a file name without its extension: path and reserved characters become dashes.</summary>
    public static string FileName(string title) => DxfExport.Safe(title);

    /// <summary>One .btx name per set, in order, made unique (" 2", " 3"…) where titles clash.</summary>
    public static List<string> FileNames(IEnumerable<string> titles)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var names = new List<string>();
        foreach (var title in titles)
        {
            string stem = FileName(title), name = stem + ".btx";
            for (int n = 2; !used.Add(name); n++) name = $"{stem} {n}.btx";
            names.Add(name);
        }
        return names;
    }

    public static string ReportTitle(int tools, string where) =>
        tools == 0 ? "No tools exported" : $"Exported {(tools == 1 ? "1 tool" : $"{tools} tools")} to {where}";

    public static string ReportBody(int tools, IReadOnlyList<SkippedTool> skipped, string? error)
    {
        var parts = new List<string>();
        if (skipped.Count > 0) parts.Add(ChestText.NotImported(skipped).Replace("Not imported", "Left out", StringComparison.Ordinal));
        if (!string.IsNullOrEmpty(error)) parts.Add(error);
        if (parts.Count == 0 && tools > 0) parts.Add("Open the file in Revu's Tool Chest to use the tools there.");
        return string.Join("\n\n", parts);
    }
}
