using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Allelin;

/// <summary>
/// A length measurement's slope: a whole-run slope ("1:12", "8 %", "4.5°") or rise ("3'-6\"",
/// "1.2 m") kept as the markup's <c>slope</c> or <c>rise</c>, or one per segment in
/// <c>slopes</c>. The page derives what is shown from them: <c>slopeSegments</c> (each segment's
/// <c>plan</c> and <c>length3d</c> text) and <c>length3dText</c> (the run's true length).
/// </summary>
internal static partial class MeasureSlope
{
    /// <summary>A segment as the table shows it: its plan length, its slope text ("" flat) and its 3D length.</summary>
    public sealed record Segment(string Plan, string Slope, string Length3D);

    private static Regex SlopeOrRise() => SlopeOrRisePattern;
    static readonly Regex SlopeOrRisePattern = new(@"^(\d+(\.\d+)?\s*:\s*\d+(\.\d+)?|-?\d+(\.\d+)?\s*%|-?\d+(\.\d+)?\s*°|-?\d+(\.\d+)?\s*(mm|cm|m|ft|in|')?(\s*-?\s*\d+(\.\d+)?(\s+\d+/\d+)?\s*(""|in))?|-?\d+(\.\d+)?\s*(""|in))$", RegexOptions.IgnoreCase);

    /// <summary>Whether the text is a slope, a rise, or blank (flat).</summary>
    public static bool Valid(string? text)
    {
        var t = (text ?? "").Trim();
        return t.Length == 0 || SlopeOrRise().IsMatch(t);
    }

    /// <summary>Whether a markup of this kind takes a slope: the runs that measure a length.</summary>
    public static bool Applies(string type) => type is "measureLength" or "measurePolylength" or "measurePerimeter";

    /// <summary>The whole-run slope or rise as typed; "" when flat or set per segment.</summary>
    public static string Text(JsonObject m) =>
        Markup.Text(m, "slope") is { Length: > 0 } slope ? slope : Markup.Text(m, "rise");

    /// <summary>The segments the page reports, each with its own slope text.</summary>
    public static List<Segment> Segments(JsonObject m)
    {
        var texts = m["slopes"] as JsonArray;
        var list = new List<Segment>();
        if (m["slopeSegments"] is not JsonArray segments) return list;
        for (int i = 0; i < segments.Count; i++)
        {
            var s = segments[i] as JsonObject;
            string slope = texts != null && i < texts.Count && texts[i] is JsonValue v && v.TryGetValue(out string? t) ? t : "";
            list.Add(new Segment(Markup.Text(s, "plan"), slope, Markup.Text(s, "length3d")));
        }
        return list;
    }

    /// <summary>The table shows for one selected run of more than one segment.</summary>
    public static bool UsesTable(IReadOnlyList<JsonObject> selected) =>
        selected.Count == 1 && Segments(selected[0]).Count > 1;

    /// <summary>Every segment's slope text, as many as the run has segments.</summary>
    public static List<string> SegmentTexts(JsonObject m) => Segments(m).Select(s => s.Slope).ToList();

    /// <summary>The patch giving each segment its slope; the whole-run slope and rise go. All blank makes the run flat.</summary>
    public static JsonObject SegmentsPatch(IReadOnlyList<string> texts) => new()
    {
        ["slopes"] = texts.All(t => t.Trim().Length == 0)
            ? null
            : new JsonArray(texts.Select(t => (JsonNode?)JsonValue.Create(t.Trim())).ToArray()),
        ["slope"] = null,
        ["rise"] = null,
    };

    /// <summary>Gives the whole run one slope or rise as typed (blank: flat); any per-segment slopes go.</summary>
    public static void Set(JsonObject m, string text) =>
        Apply(m, new JsonObject { ["slope"] = text.Trim() is { Length: > 0 } t ? t : null, ["rise"] = null, ["slopes"] = null });

    /// <summary>Gives one segment its slope ("" flat), the others keeping theirs.</summary>
    public static void SetSegment(JsonObject m, int index, string text)
    {
        var texts = SegmentTexts(m);
        texts[index] = text;
        Apply(m, SegmentsPatch(texts));
    }

    /// <summary>Gives every segment the same slope ("" flat).</summary>
    public static void ApplyToAll(JsonObject m, string text) =>
        Apply(m, SegmentsPatch(Enumerable.Repeat(text, Segments(m).Count).ToList()));

    // A patch written onto the markup: a null member goes.
    private static void Apply(JsonObject m, JsonObject patch)
    {
        foreach (var kv in patch.ToList())
            if (kv.Value is null) m.Remove(kv.Key); else m[kv.Key] = kv.Value.DeepClone();
    }

    /// <summary>The line under the table: the run's true 3D length; "" when the page gave none.</summary>
    public static string TotalLine(JsonObject m) =>
        Markup.Text(m, "length3dText") is { Length: > 0 } total ? "3D total " + total : "";
}
