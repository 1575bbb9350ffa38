using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// A markup's history as the page's <c>history.events(id)</c> answers it:
/// <c>{ events: [{ at, author, action, field, from, to }], error }</c>, or null when the page
/// keeps none. The error is set when the server holding the history could not be reached.
/// </summary>
internal static class HistoryEvents
{
    public sealed record Answer(IReadOnlyList<HistoryEvent> Events, string? Error);

    /// <summary>The call's arguments: the markup's id.</summary>
    public static JsonObject Args(string id) => new() { ["id"] = id };

    /// <summary>The answer read; null when the call failed or the page keeps no history.</summary>
    public static Answer? Parse(PageCallResult result) =>
        result is { Ok: true } ? Parse(result.Value) : null;

    public static Answer? Parse(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Array) return new Answer(Events(value), null);
        if (value.ValueKind != JsonValueKind.Object) return null;
        var events = value.TryGetProperty("events", out var e) ? Events(e) : [];
        string? error = value.TryGetProperty("error", out var er) && er.ValueKind == JsonValueKind.String ? er.GetString() : null;
        return new Answer(events, error);
    }

    private static List<HistoryEvent> Events(JsonElement array)
    {
        var list = new List<HistoryEvent>();
        if (array.ValueKind != JsonValueKind.Array) return list;
        foreach (var e in array.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object) continue;
            DateTimeOffset? at = DateTimeOffset.TryParse(Str(e, "at", "time"), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var t) ? t : null;
            string action = Str(e, "action", "kind");
            list.Add(new HistoryEvent(at, Str(e, "author", "by"), action.Length > 0 ? action : "edited",
                Str(e, "field"), Str(e, "from", "old"), Str(e, "to", "new")));
        }
        return list;
    }

    private static string Str(JsonElement e, params string[] names)
    {
        foreach (var n in names)
            if (e.TryGetProperty(n, out var v))
                return v.ValueKind switch
                {
                    JsonValueKind.String => v.GetString() ?? "",
                    JsonValueKind.Null or JsonValueKind.Undefined => "",
                    _ => v.GetRawText(),
                };
        return "";
    }

    /// <summary>The events newest first; those without a time last, each group keeping its order.</summary>
    public static List<HistoryEvent> NewestFirst(IEnumerable<HistoryEvent> events) =>
        events.Select((e, i) => (e, i))
            .OrderBy(x => x.e.At.HasValue ? 0 : 1)
            .ThenByDescending(x => x.e.At ?? DateTimeOffset.MinValue)
            .ThenBy(x => x.i)
            .Select(x => x.e).ToList();
}
