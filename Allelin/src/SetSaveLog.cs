using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The change log of a set file a batch saved: the markups and scales as the set had them before
/// the run, against the file as the page holds it after, written as <see cref="SaveLog"/> ops.</summary>
internal static class SetSaveLog
{
    /// <summary>The ops from <paramref name="before"/> to <paramref name="after"/> (the page's model of the
    /// file, or that as a JSON string); none when there is no after or it can't be read.</summary>
    public static IReadOnlyList<JsonObject> Ops(DocumentModel before, JsonNode? after, string by, DateTimeOffset at)
    {
        if (after is null) return [];
        DocumentModel now;
        try { now = DocumentModel.Parse(after is JsonValue v && v.TryGetValue<string>(out var s) ? s : after.ToJsonString()); }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException) { return []; }
        var log = new SaveLog();
        log.SetBaseline(before);
        return log.Diff(now, by, at);
    }
}
