using System.Text.Json;

namespace Allelin;

/// <summary>What a trace-sheet command answered: whether it went through, why not (<see cref="Reason"/>), a
/// note to show either way, and for a merge plan whether the sheets' tints differ and the sheet merged
/// into.</summary>
internal sealed record TraceSheetResult(bool Ok, string? Reason, string? Note, bool TintsDiffer, string TargetName)
{
    public static readonly TraceSheetResult None = new(false, null, null, false, "");

    /// <summary>Reads {ok, reason, note, tintsDiffer, targetName}, or that as a JSON string; anything else
    /// is <see cref="None"/>. A refusal's reason is its note when it has none of its own.</summary>
    public static TraceSheetResult Parse(JsonElement m)
    {
        if (m.ValueKind == JsonValueKind.String && m.GetString() is { Length: > 0 } s)
        {
            try { using var d = JsonDocument.Parse(s); return Parse(d.RootElement.Clone()); }
            catch (JsonException) { return None; }
        }
        if (m.ValueKind != JsonValueKind.Object) return None;
        var ok = PageMessage.Bool(m, "ok");
        var reason = PageMessage.Str(m, "reason");
        var note = PageMessage.Str(m, "note");
        return new(ok, reason.Length > 0 ? reason : null,
            note.Length > 0 ? note : !ok && reason.Length > 0 ? reason : null,
            PageMessage.Bool(m, "tintsDiffer"), PageMessage.Str(m, "targetName"));
    }
}
