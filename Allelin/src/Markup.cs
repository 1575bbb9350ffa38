using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Reading a markup (or any object the page sends) as the page models it:
/// <c>{ id, type, page, subject, group, locked, created, modified, style, columns, depth, depthUnit, bulges, … }</c>,
/// and the put op that writes one back.
/// </summary>
internal static class Markup
{
    /// <summary>A string member; empty when it is missing or isn't a string.</summary>
    public static string Text(JsonObject? o, string key) =>
        o?[key] is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    public static string Id(JsonObject m) => Text(m, "id");

    public static string Type(JsonObject m) => Text(m, "type");

    public static string Subject(JsonObject m) => Text(m, "subject");

    /// <summary>The group the markup belongs to; empty when it stands alone.</summary>
    public static string Group(JsonObject m) => Text(m, "group");

    /// <summary>Only a JSON true locks.</summary>
    public static bool Locked(JsonObject m) => m["locked"] is JsonValue v && v.TryGetValue(out bool b) && b;

    /// <summary>The sheet, counted from 0.</summary>
    public static int Page(JsonObject m) =>
        m["page"] is JsonValue v && v.TryGetValue(out double d) && double.IsFinite(d) ? Math.Max(0, (int)d) : 0;

    /// <summary>When the markup was made or last changed, as the ISO text it carries; null when it doesn't.</summary>
    public static string? Created(JsonObject m) => Text(m, "created") is { Length: > 0 } s ? s : null;

    public static string? Modified(JsonObject m) => Text(m, "modified") is { Length: > 0 } s ? s : null;

    /// <summary>The markup's style; an empty one when it has none.</summary>
    public static JsonObject Style(JsonObject m) => m["style"] as JsonObject ?? new JsonObject();

    /// <summary>The custom column values the markup carries, by column name.</summary>
    public static IReadOnlyDictionary<string, JsonNode?> Columns(JsonObject m) =>
        m["columns"] is JsonObject o ? o.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal) : new Dictionary<string, JsonNode?>();

    /// <summary>A volume: a measured area with a depth.</summary>
    public static bool IsVolume(JsonObject m) => Type(m) == "measureVolume" || m["depth"] is JsonValue;

    /// <summary>A volume's depth; 0 when none is given.</summary>
    public static double Depth(JsonObject m) =>
        m["depth"] is JsonValue v && v.TryGetValue(out double d) && double.IsFinite(d) ? d : 0;

    public static string? DepthUnit(JsonObject m) => Text(m, "depthUnit") is { Length: > 0 } s ? s : null;

    /// <summary>The arc bulge of each segment of a polyline (0: straight).</summary>
    public static IReadOnlyList<double> Bulges(JsonObject m) =>
        m["bulges"] is JsonArray a ? a.Select(n => n is JsonValue v && v.TryGetValue(out double d) ? d : 0).ToList() : [];

    public static string Contents(JsonObject m) => Text(m, "contents");

    public static string Layer(JsonObject m) => Text(m, "layer");

    public static string Space(JsonObject m) => Text(m, "space");

    public static string Author(JsonObject m) => Text(m, "author");

    /// <summary>The review status; null when the markup has none.</summary>
    public static string? Status(JsonObject m) => Text(m, "status") is { Length: > 0 } s ? s : null;

    /// <summary>The measured value as the inspector shows it: the text the page keeps in the contents.</summary>
    public static string MeasureText(JsonObject m, DocumentModel model) => Contents(m);

    /// <summary>The scale the markup measures by: its own, else its sheet's, else the default.</summary>
    public static Scale ScaleOf(JsonObject m, DocumentModel model) =>
        Scale.FromJson(m["scale"]) ?? (Page(m) < model.PageCount ? model.ScaleOrDefault(Page(m), AppSettings.DefaultScaleValue) : AppSettings.DefaultScaleValue);

    public static void SetDepth(JsonObject m, double depth, string unit)
    {
        m["depth"] = depth;
        m["depthUnit"] = unit;
    }

    /// <summary>Pasted copies: new ids, on <paramref name="page"/>, moved by (dx, dy) (every x, y pair of the
    /// geometry; bulges stay), by <paramref name="author"/>, made at <paramref name="at"/>.</summary>
    public static IReadOnlyList<JsonObject> CopiesForPaste(IEnumerable<JsonObject> markups, int page, double dx, double dy, string author, DateTimeOffset at) =>
        markups.Select(m =>
        {
            var copy = (JsonObject)m.DeepClone();
            copy["id"] = Guid.NewGuid().ToString("N");
            copy["page"] = (double)page;   // read back as a number, as parsed JSON is (Page)
            copy["author"] = author;
            copy["created"] = Iso(at);
            copy["modified"] = Iso(at);
            if (dx != 0 || dy != 0) Shift(copy["geometry"], dx, dy);
            return copy;
        }).ToList();

    private static void Shift(JsonNode? node, double dx, double dy)
    {
        static bool Num(JsonNode? n, out double d) { d = 0; return n is JsonValue v && v.TryGetValue(out d); }
        if (node is JsonArray a && a.Count > 0 && a.Count % 2 == 0 && a.All(n => Num(n, out _)))
            for (int i = 0; i < a.Count; i++) { Num(a[i], out double d); a[i] = d + (i % 2 == 0 ? dx : dy); }
        else if (node is JsonArray list) foreach (var n in list) Shift(n, dx, dy);
        else if (node is JsonObject o)
            foreach (var key in o.Select(kv => kv.Key).ToList())
            {
                if (key == "bulges") continue;
                if (key is "x" or "y" && Num(o[key], out double d)) o[key] = d + (key == "x" ? dx : dy);
                else Shift(o[key], dx, dy);
            }
    }

    /// <summary>Sets the patch's members, one level deep, on the markup's <paramref name="into"/> object (made when missing).</summary>
    public static void PatchInto(JsonObject m, string into, JsonObject patch)
    {
        if (m[into] is not JsonObject target) m[into] = target = new JsonObject();
        foreach (var kv in patch) target[kv.Key] = kv.Value?.DeepClone();
    }

    /// <summary>A time as the model writes it: UTC, to the millisecond.</summary>
    public static string Iso(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>The op that writes the markup back whole, stamped as modified at <paramref name="at"/>.</summary>
    public static JsonObject Put(JsonObject m, DateTimeOffset at)
    {
        var markup = (JsonObject)m.DeepClone();
        markup["modified"] = Iso(at);
        return new JsonObject { ["op"] = "put", ["id"] = Id(m), ["markup"] = markup };
    }
}
