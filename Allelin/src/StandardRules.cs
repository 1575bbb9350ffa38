using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The standards document, free of widgets and settings. A standard is one JSON object with a key
/// per <see cref="StandardItem"/> (<c>toolStyles</c>, <c>hotColours</c>, <c>subjects</c>…); each item
/// is an object carrying its values and a <c>locked</c> flag, except <c>toolStyles</c>, which holds
/// <c>{ style, locked }</c> per tool. Every change returns a new document.
/// </summary>
internal static class StandardRules
{
    /// <summary>What applying a standard to a document does: the columns to set (null: none), the
    /// scale for the pages still on the default scale, and the message.</summary>
    internal sealed record Plan(List<JsonObject>? Columns, JsonObject? Scale, IReadOnlyList<int> Pages, string Message);

    public static string Key(StandardItem item) => JsonNamingPolicy.CamelCase.ConvertName(item.ToString());

    public static JsonObject? Item(JsonObject? std, StandardItem item) => std?[Key(item)] as JsonObject;

    static bool Locked(JsonNode? node) => node?["locked"] is JsonValue v && v.TryGetValue(out bool b) && b;

    /// <summary>Tool styles count as locked when any tool's style is.</summary>
    public static bool IsLocked(JsonObject? std, StandardItem item) => item == StandardItem.ToolStyles
        ? StyledTools(std).Any(t => Locked(ToolEntry(std, t)))
        : Locked(Item(std, item));

    static JsonObject Copy(JsonObject? std) => (JsonObject?)std?.DeepClone() ?? new JsonObject();

    public static JsonObject WithLock(JsonObject? std, StandardItem item, bool locked)
    {
        var copy = Copy(std);
        if (item == StandardItem.ToolStyles)
        {
            foreach (var tool in StyledTools(copy)) ((JsonObject)copy["toolStyles"]![tool]!)["locked"] = locked;
            return copy;
        }
        if (copy[Key(item)] is not JsonObject entry) copy[Key(item)] = entry = new JsonObject();
        entry["locked"] = locked;
        return copy;
    }

    /// <summary>The item replaced (null removes it) with its lock; null when nothing is left.</summary>
    public static JsonObject? WithItem(JsonObject? std, StandardItem kind, JsonObject? item, bool locked)
    {
        var copy = Copy(std);
        if (item == null) copy.Remove(Key(kind));
        else
        {
            var entry = (JsonObject)item.DeepClone();
            entry["locked"] = locked;
            copy[Key(kind)] = entry;
        }
        return copy.Count == 0 ? null : copy;
    }

    public static IReadOnlyList<string> StyledTools(JsonObject? std) =>
        std?["toolStyles"] is JsonObject tools ? tools.Select(t => t.Key).ToList() : [];

    public static JsonObject? ToolEntry(JsonObject? std, string tool) => std?["toolStyles"]?[tool] as JsonObject;

    /// <summary>A tool's style and lock; a null style takes the tool out.</summary>
    public static JsonObject WithToolStyle(JsonObject? std, string tool, JsonObject? style, bool locked)
    {
        var copy = Copy(std);
        var tools = copy["toolStyles"] as JsonObject ?? new JsonObject();
        if (style == null) tools.Remove(tool);
        else tools[tool] = new JsonObject { ["style"] = style.DeepClone(), ["locked"] = locked };
        if (tools.Count == 0) copy.Remove("toolStyles"); else copy["toolStyles"] = tools;
        return copy;
    }

    /// <summary>The style keys a standard locks for a tool: all its style's keys when locked.</summary>
    public static SortedSet<string> LockedKeys(JsonObject? std, string tool) =>
        ToolEntry(std, tool) is { } entry && Locked(entry) && entry["style"] is JsonObject style
            ? new SortedSet<string>(style.Select(p => p.Key), StringComparer.Ordinal) : new SortedSet<string>(StringComparer.Ordinal);

    public static string StyleSummary(JsonObject style) =>
        style.Count == 0 ? "No style" : string.Join(", ", style.Take(4).Select(p => $"{p.Key} {Plain(p.Value)}")) + (style.Count > 4 ? "…" : "");

    static string Plain(JsonNode? node) => node is JsonValue v && v.TryGetValue(out string? s) ? s : node?.ToJsonString() ?? "";

    static string Count(int n, string one) => n.ToString(CultureInfo.CurrentCulture) + " " + one + (n == 1 ? "" : "s");

    /// <summary>One line for an item's row.</summary>
    public static string Summary(StandardItem item, JsonObject std)
    {
        var entry = Item(std, item);
        if (item != StandardItem.ToolStyles && entry == null) return "Not set";
        return item switch
        {
            StandardItem.ToolStyles => StyledTools(std).Count is var n and > 0 ? Count(n, "tool") : "Not set",
            StandardItem.HotColours => Count(HotColours(std)?.Count ?? 0, "colour"),
            StandardItem.Subjects or StandardItem.Statuses => List(std, item) is { } l
                ? string.Join(", ", l.list) + (l.free ? " (others allowed)" : "") : "Not set",
            StandardItem.Scale => (Scale.FromJson(DefaultScale(std))?.Name ?? "No scale") + (DepthUnit(std) is { } u ? ", depth in " + u : ""),
            StandardItem.MeasureFormats => string.Join(", ", new[] { "imperial", "metric" }
                .Select(side => entry![side] is JsonObject f ? $"{Plain(f["display"])} {Plain(f["precision"])}" : null).OfType<string>()),
            StandardItem.Author => Plain(entry!["rule"]) == "initials" ? "Initials" : "Full name",
            StandardItem.Headers => Count((entry!["presets"] as JsonArray)?.Count ?? 0, "preset"),
            StandardItem.Legends => Count((entry!["templates"] as JsonArray)?.Count ?? 0, "template"),
            StandardItem.Stamps => Count(Stamps(std).Count, "stamp"),
            StandardItem.ToolSets => Locked(entry) ? "Only the firm's tool sets" : "Not locked",
            _ => "",
        };
    }

    /// <summary>A list item's values and whether values outside it are allowed; null when not set.</summary>
    public static (IReadOnlyList<string> list, bool free)? List(JsonObject? std, StandardItem kind) =>
        Item(std, kind) is { } entry
            ? ((entry["values"] as JsonArray)?.Select(Plain).Where(s => s.Length > 0).ToList() ?? [],
               entry["free"] is not JsonValue f || !f.TryGetValue(out bool free) || free)
            : null;

    /// <summary>The values typed one a line (blank lines and repeats dropped).</summary>
    public static JsonObject ListItem(string raw, bool free) => new()
    {
        ["values"] = new JsonArray(raw.Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0)
            .Distinct(StringComparer.CurrentCultureIgnoreCase).Select(s => (JsonNode)s).ToArray()),
        ["free"] = free,
    };

    public static IReadOnlyList<(string name, string hex)>? HotColours(JsonObject? std) =>
        Item(std, StandardItem.HotColours)?["colours"] is JsonArray colours
            ? colours.OfType<JsonObject>().Select(c => (Plain(c["name"]), Plain(c["hex"]))).Where(c => c.Item2.Length > 0).ToList()
            : null;

    public static JsonObject? DefaultScale(JsonObject? std) => Item(std, StandardItem.Scale)?["scale"] as JsonObject;

    public static string? DepthUnit(JsonObject? std) =>
        Item(std, StandardItem.Scale)?["volumeDepthUnit"] is JsonValue v && v.TryGetValue(out string? u) ? u : null;

    public static List<JsonObject> Stamps(JsonObject? std) =>
        (Item(std, StandardItem.Stamps)?["items"] as JsonArray)?.OfType<JsonObject>().Select(o => (JsonObject)o.DeepClone()).ToList() ?? [];

    /// <summary>
    /// The standard with this computer's values (<see cref="Standards.CaptureInput"/>) in place of
    /// its own, item by item; every lock stays as it was (a new item starts unlocked).
    /// </summary>
    public static JsonObject Capture(JsonObject? std, JsonObject input)
    {
        var copy = Copy(std);
        foreach (var (key, value) in input)
        {
            if (value is not JsonObject fresh) continue;
            if (key == "toolStyles")
            {
                var tools = new JsonObject();
                foreach (var (tool, style) in fresh)
                    tools[tool] = new JsonObject { ["style"] = style?.DeepClone(), ["locked"] = Locked(ToolEntry(std, tool)) };
                copy[key] = tools;
                continue;
            }
            var entry = (JsonObject)fresh.DeepClone();
            entry["locked"] = Locked(copy[key]);
            copy[key] = entry;
        }
        return copy;
    }

    /// <summary>
    /// What a standard writes into a document: the profile's columns the document lacks (by name,
    /// after the document's own), and its default scale on the pages still on the default one.
    /// </summary>
    public static Plan DocumentPlan(JsonObject? standard, IEnumerable<JsonObject> documentColumns,
        IEnumerable<JsonObject> profileColumns, IReadOnlyList<int> defaultPages)
    {
        var have = documentColumns.ToList();
        var names = have.Select(c => Plain(c["name"])).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var added = profileColumns.Where(c => names.Add(Plain(c["name"]))).ToList();
        var scale = DefaultScale(standard);
        var pages = scale == null ? [] : defaultPages;
        var parts = new List<string>();
        if (added.Count > 0) parts.Add($"Added {Count(added.Count, "column")}: {string.Join(", ", added.Select(c => Plain(c["name"])))}.");
        if (scale != null && pages.Count > 0)
            parts.Add($"Set the scale {Scale.FromJson(scale)?.Name} on {Count(pages.Count, "sheet")} still on the default scale.");
        return new Plan(added.Count > 0 ? [.. have.Select(c => (JsonObject)c.DeepClone()), .. added.Select(c => (JsonObject)c.DeepClone())] : null,
            pages.Count > 0 ? scale : null, pages,
            parts.Count > 0 ? string.Join(" ", parts) : "The document already has the profile's columns and scale.");
    }
}
