using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Revision clouds and the revision schedule: a selection's revision tag as the inspector shows and
/// edits it ({ number, description, shape } under a markup's "revision"), the revision dropdown's choices,
/// and the scripts that call the page's revisions(), setTagRevision() and the schedule's edits.</summary>
internal static class Revisions
{
    /// <summary>The tag shapes: the key the page stores, the title the inspector shows.</summary>
    public static readonly IReadOnlyList<(string, string)> Shapes =
        [("triangle", "Triangle"), ("circle", "Circle"), ("hexagon", "Hexagon"), ("none", "No Tag")];

    /// <summary>The schedule, as text: { revisions, orphans, next } (<see cref="RevisionSchedule.Parse"/>).</summary>
    public const string ScheduleScript = "JSON.stringify(window.allelin.revisions())";

    private static readonly JsonSerializerOptions Plain = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>The selection's revision tag: the first markup's, when every selected markup is a tagged
    /// revision cloud; null otherwise.</summary>
    public static JsonObject? Tag(IReadOnlyList<JsonObject> selected)
        => selected.Count > 0 && selected.All(m => m["revision"] is JsonObject) ? (JsonObject)selected[0]["revision"]! : null;

    public static string NumberOf(JsonObject tag) => PageTools.Str(tag["number"]).Trim();

    public static string DescriptionOf(JsonObject tag) => PageTools.Str(tag["description"]);

    public static int ShapeIndex(JsonObject tag)
        => Math.Max(0, Shapes.ToList().FindIndex(s => s.Item1 == PageTools.Str(tag["shape"])));

    /// <summary>Revision numbers match without case or surrounding spaces: "a" is revision "A".</summary>
    public static bool SameNumber(string? a, string? b)
        => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    public static JsonObject NumberPatch(string number) => new() { ["number"] = number.Trim() };

    public static JsonObject DescriptionPatch(string text) => new() { ["description"] = text.Trim() };

    public static JsonObject ShapePatch(int index) => new() { ["shape"] = Shapes[Math.Clamp(index, 0, Shapes.Count - 1)].Item1 };

    /// <summary>The inspector's title for the selection's tag.</summary>
    public static string InspectorTitle(JsonObject tag, int count)
    {
        var number = NumberOf(tag);
        var what = count == 1 ? "Revision cloud" : count.ToString(CultureInfo.InvariantCulture) + " revision clouds";
        return number.Length > 0 ? what + " · Rev " + number : what;
    }

    /// <summary>The revision dropdown: the schedule's revisions; the tag's own number when the schedule
    /// lacks it (or isn't loaded yet); then New Revision….</summary>
    public static IReadOnlyList<RevisionChoice> Choices(RevisionSchedule? schedule, string number)
    {
        var choices = new List<RevisionChoice>();
        foreach (var row in schedule?.Rows.Where(r => !r.IsOrphan) ?? [])
            choices.Add(new RevisionChoice(Kind: RevisionChoiceKind.Entry, Number: row.Number,
                Title: row.Description.Length > 0 ? row.Number + " — " + row.Description : row.Number));
        if (number.Trim().Length > 0 && !choices.Any(c => SameNumber(c.Number, number)))
            choices.Add(new RevisionChoice(Kind: RevisionChoiceKind.Missing, Number: number.Trim(),
                Title: schedule == null ? number.Trim() : number.Trim() + " (not in the schedule)"));
        if (choices.Count > 0)
            choices.Add(new RevisionChoice(Kind: RevisionChoiceKind.Separator, Number: "", Title: ""));
        choices.Add(new RevisionChoice(Kind: RevisionChoiceKind.New, Number: "", Title: "New Revision…"));
        return choices;
    }

    /// <summary>The choice showing <paramref name="number"/>; the first when none does.</summary>
    public static int Selected(IReadOnlyList<RevisionChoice> choices, string number)
        => Math.Max(0, choices.ToList().FindIndex(c => c.Kind != RevisionChoiceKind.New && SameNumber(c.Number, number)));

    /// <summary>Tags the markups with the patch.</summary>
    public static string TagScript(IReadOnlyList<string> ids, JsonObject patch)
        => $"window.allelin.setTagRevision({Json(ids)}, {patch.ToJsonString(Plain)}); 0";

    /// <summary>Adds the revision and tags the markups with it; answers the number, or "" when the page
    /// didn't add it.</summary>
    public static string AddAndTagScript(IReadOnlyList<string> ids, JsonObject entry)
        => "(function () { const n = window.allelin.addRevision(" + entry.ToJsonString(Plain) + "); if (!n) return ''; "
           + $"window.allelin.setTagRevision({Json(ids)}, {{ number: String(n) }}); return String(n); }})()";

    /// <summary>One call into the page's schedule functions, its answer as text ("" for none).</summary>
    public static string Run(string function, params object?[] args)
        => $"(function () {{ const r = window.allelin.{function}({string.Join(", ", args.Select(Arg))}); "
           + "return r === undefined || r === null ? '' : typeof r === 'string' ? r : JSON.stringify(r); })()";

    /// <summary>A new revision as the page's addRevision takes it.</summary>
    public static JsonObject Entry(string number, string date, string description) => new()
    {
        ["number"] = number.Trim(),
        ["date"] = date.Trim(),
        ["description"] = description.Trim(),
    };

    public static string Today() => DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static string Json(IReadOnlyList<string> ids) => new JsonArray([.. ids.Select(i => (JsonNode)i)]).ToJsonString(Plain);

    private static string Arg(object? value) => value switch
    {
        JsonNode n => n.ToJsonString(Plain),
        null => "null",
        _ => JsonSerializer.Serialize(value, value.GetType(), Plain),
    };
}
