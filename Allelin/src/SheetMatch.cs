using System.Text.Json;

namespace Allelin;

/// <summary>
/// The page's answer to matchSheets: which sheets of the newer issue (from) replace which sheets
/// of this document (to), by sheet number, and the newer issue's own sheet labels.
/// </summary>
internal sealed record SheetMatch(IReadOnlyList<(int From, int To, string Label)> Matches, IReadOnlyList<string> Source)
{
    /// <summary>Reads {matches:[{from,to,label}], source:[…]}; entries without both page numbers are dropped.</summary>
    public static SheetMatch Parse(JsonElement value)
    {
        var matches = new List<(int, int, string)>();
        var source = new List<string>();
        if (value.ValueKind == JsonValueKind.Object)
        {
            if (value.TryGetProperty("matches", out var m) && m.ValueKind == JsonValueKind.Array)
                foreach (var e in m.EnumerateArray())
                    if (e.ValueKind == JsonValueKind.Object
                        && e.TryGetProperty("from", out var f) && f.TryGetInt32(out var from) && from >= 0
                        && e.TryGetProperty("to", out var t) && t.TryGetInt32(out var to) && to >= 0)
                        matches.Add((from, to, e.TryGetProperty("label", out var l) && l.ValueKind == JsonValueKind.String ? l.GetString()! : ""));
            if (value.TryGetProperty("source", out var s) && s.ValueKind == JsonValueKind.Array)
                foreach (var e in s.EnumerateArray())
                    source.Add(e.ValueKind == JsonValueKind.String ? e.GetString()! : "");
        }
        return new SheetMatch(matches, source);
    }
}
