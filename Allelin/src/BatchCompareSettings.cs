using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Compare Sets' choices, remembered between runs: the sensitivity (an index into
/// <see cref="CompareDocs.Sensitivities"/>), the resolution (<see cref="BatchCompare.Resolutions"/>),
/// the clouds' colour (<see cref="CompareDocs.Colours"/>), whether the changes are clouded on the
/// open drawing, and whether a Compare Report is saved.
/// </summary>
internal sealed record BatchCompareSettings(int SensitivityIndex, int DpiIndex, int ColourIndex, bool Cloud, bool Report)
{
    public static readonly BatchCompareSettings Default = new(1, 1, 0, true, true);

    /// <summary>The drop-downs in the form's order (sensitivity, resolution, colour), each held to its list.</summary>
    public static BatchCompareSettings FromForm(IReadOnlyList<int> drops, bool cloud, bool report) => new(
        Index(drops.ElementAtOrDefault(0), CompareDocs.Sensitivities.Count),
        Index(drops.ElementAtOrDefault(1), BatchCompare.Resolutions.Count),
        Index(drops.ElementAtOrDefault(2), CompareDocs.Colours.Count), cloud, report);

    /// <summary>The stored choices; the default with none, or unreadable ones.</summary>
    public static BatchCompareSettings Parse(string? json)
    {
        try
        {
            if (JsonNode.Parse(json ?? "") is JsonObject o)
                return FromForm([Int(o, "sensitivity", Default.SensitivityIndex), Int(o, "dpi", Default.DpiIndex), Int(o, "colour", 0)],
                    Bool(o, "cloud"), Bool(o, "report"));
        }
        catch (JsonException) { }
        return Default;
    }

    public string ToJson() => new JsonObject
    {
        ["sensitivity"] = SensitivityIndex, ["dpi"] = DpiIndex, ["colour"] = ColourIndex, ["cloud"] = Cloud, ["report"] = Report,
    }.ToJsonString();

    /// <summary>The colour the changes are clouded in.</summary>
    public string Stroke => CompareDocs.Colours[Index(ColourIndex, CompareDocs.Colours.Count)].Item2;

    public int Dpi => BatchCompare.Resolutions[Index(DpiIndex, BatchCompare.Resolutions.Count)].Dpi;

    /// <summary>What batch.compareSets(files, previous, args) takes besides the current files.</summary>
    public JsonObject ToArgs(JsonArray previous, string? openKey, string? reportUrl, string currentName, string previousName) => new()
    {
        ["previous"] = previous.DeepClone(),
        ["openKey"] = openKey,
        ["report"] = reportUrl,
        ["currentName"] = currentName,
        ["previousName"] = previousName,
        ["sensitivity"] = CompareDocs.Sensitivities[Index(SensitivityIndex, CompareDocs.Sensitivities.Count)].Key,
        ["dpi"] = Dpi,
        ["cloud"] = Cloud,
        ["stroke"] = Stroke,
    };

    private static int Index(int i, int count) => Math.Clamp(i, 0, Math.Max(0, count - 1));

    private static int Int(JsonObject o, string key, int fallback) => o[key] is JsonValue v && v.TryGetValue<int>(out var i) ? i : fallback;

    private static bool Bool(JsonObject o, string key) => o[key] is not JsonValue v || !v.TryGetValue<bool>(out var b) || b;
}
