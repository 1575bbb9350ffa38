using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Every revision of the document, as the page's schedule script answers it, with the orphan rows
/// after the entries, and the number a new revision is offered.</summary>
internal sealed record RevisionSchedule(IReadOnlyList<RevisionRow> Rows, string NextNumber)
{
    public static readonly RevisionSchedule Empty = new([], "1");

    /// <summary>Reads {revisions: [{number, date, description, clouds, current}], orphans: [{number, clouds}],
    /// next}; anything unreadable is the empty schedule.</summary>
    public static RevisionSchedule Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Empty;
        try
        {
            if (JsonNode.Parse(json) is not JsonObject o) return Empty;
            var rows = new List<RevisionRow>();
            foreach (var n in o["revisions"] as JsonArray ?? [])
                if (n is JsonObject r && PageTools.Str(r["number"]) is { Length: > 0 } number)
                    rows.Add(new RevisionRow(number, PageTools.Str(r["date"]), PageTools.Str(r["description"]),
                        Math.Max(0, PageTools.Int(r["clouds"], 0)), r["current"] is JsonValue v && v.TryGetValue<bool>(out var on) && on, false));
            foreach (var n in o["orphans"] as JsonArray ?? [])
                if (n is JsonObject r && PageTools.Str(r["number"]) is { Length: > 0 } number)
                    rows.Add(new RevisionRow(number, "", "", Math.Max(0, PageTools.Int(r["clouds"], 0)), false, true));
            var next = PageTools.Str(o["next"]);
            return new RevisionSchedule(rows, next.Length > 0 ? next : Empty.NextNumber);
        }
        catch (System.Text.Json.JsonException)
        {
            return Empty;
        }
    }
}
