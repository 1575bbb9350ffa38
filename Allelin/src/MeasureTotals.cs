using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Allelin;

/// <summary>
/// The Markups List's totals: the page sums each set of markups (window.allelin.totals(ids) gives
/// <c>[{ kind, value, unit }, …]</c>, one entry per kind of measurement), all sets in one call,
/// and the list shows them as one line.
/// </summary>
internal static class MeasureTotals
{
    /// <summary>One script for every set; it answers a JSON array with one array of totals per set.</summary>
    public static string BatchScript(IReadOnlyList<IReadOnlyList<string>> sets) =>
        "JSON.stringify(" + JsonSerializer.Serialize(sets) + ".map(function (ids) { return window.allelin.totals(ids) || []; }))";

    /// <summary>The totals of each set, in order; null when the answer doesn't read or has another number of sets.</summary>
    public static List<List<MeasureTotal>>? ParseBatch(string json, int count)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() != count) return null;
            return doc.RootElement.EnumerateArray().Select(set => set.ValueKind != JsonValueKind.Array ? new List<MeasureTotal>()
                : set.EnumerateArray()
                    .Where(t => t.ValueKind == JsonValueKind.Object && t.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.Number)
                    .Select(t => new MeasureTotal(RfiRules.Str(t, "kind"), t.GetProperty("value").GetDouble(), RfiRules.Str(t, "unit")))
                    .ToList()).ToList();
        }
        catch (JsonException) { return null; }
    }

    /// <summary>"Length 12.5 ft · Area 30 sq ft": the totals in the current culture, up to two decimals; empty for none.</summary>
    public static string Line(IEnumerable<MeasureTotal>? totals) =>
        totals is null ? "" : string.Join(" · ", totals.Where(t => double.IsFinite(t.Value)).Select(Part));

    private static string Part(MeasureTotal t)
    {
        string kind = t.Kind.Length == 0 ? "" : char.ToUpper(t.Kind[0], CultureInfo.CurrentCulture) + t.Kind[1..] + " ";
        string value = t.Value.ToString("#,0.##", CultureInfo.CurrentCulture);
        return (kind + value + (t.Unit.Length > 0 ? " " + t.Unit : "")).Trim();
    }

    /// <summary>"1 markup", "12 markups".</summary>
    public static string CountText(int count) =>
        count == 1 ? "1 markup" : count.ToString(CultureInfo.CurrentCulture) + " markups";
}
