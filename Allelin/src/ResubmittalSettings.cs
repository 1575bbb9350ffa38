using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The Resubmittal Report's form, remembered between runs: the title lines (project, submission,
/// date, firm), the sensitivity (<see cref="CompareDocs.Sensitivities"/>) and resolution
/// (<see cref="BatchCompare.Resolutions"/>), the reviewer's comments as typed, the reviewer's
/// marked-up PDF, and whether an Excel workbook goes beside the report.
/// </summary>
internal sealed record ResubmittalSettings(string Project, string Submission, string Date, string Firm,
    int SensitivityIndex, int DpiIndex, string Comments, string? ReviewerPath, bool Xlsx)
{
    public static readonly ResubmittalSettings Default = new("", "", "", "", 1, 1, "", null, false);

    /// <summary>The form's fields, trimmed, each choice held to its list.</summary>
    public static ResubmittalSettings FromForm(string project, string submission, string date, string firm,
        int sensitivity, int dpi, string comments, string? reviewer, bool xlsx) => new(
        project.Trim(), submission.Trim(), date.Trim(), firm.Trim(),
        Index(sensitivity, CompareDocs.Sensitivities.Count), Index(dpi, BatchCompare.Resolutions.Count),
        comments.Trim(), string.IsNullOrWhiteSpace(reviewer) ? null : reviewer, xlsx);

    /// <summary>The stored settings; the default with none, or unreadable ones. The date is today's
    /// at each run, so only the other fields are kept.</summary>
    public static ResubmittalSettings Parse(string? json)
    {
        try
        {
            if (JsonNode.Parse(json ?? "") is JsonObject o)
                return FromForm(Str(o, "project"), Str(o, "submission"), "", Str(o, "firm"),
                    o["sensitivity"] is JsonValue s && s.TryGetValue<int>(out var si) ? si : Default.SensitivityIndex,
                    o["dpi"] is JsonValue d && d.TryGetValue<int>(out var di) ? di : Default.DpiIndex,
                    Str(o, "comments"), o["reviewer"] is JsonValue r && r.TryGetValue<string>(out var path) ? path : null,
                    o["xlsx"] is JsonValue x && x.TryGetValue<bool>(out var xl) && xl);
        }
        catch (JsonException) { }
        return Default;
    }

    public string ToJson() => new JsonObject
    {
        ["project"] = Project, ["submission"] = Submission, ["firm"] = Firm,
        ["sensitivity"] = SensitivityIndex, ["dpi"] = DpiIndex, ["comments"] = Comments,
        ["reviewer"] = ReviewerPath, ["xlsx"] = Xlsx,
    }.ToJsonString();

    /// <summary>What batch.resubmittalReport(files, previous, args) takes besides the current files.</summary>
    public JsonObject ToArgs(JsonArray previous, JsonObject? reviewer, string reportUrl, string? xlsxUrl, string currentName, string previousName) => new()
    {
        ["previous"] = previous.DeepClone(),
        ["reviewer"] = reviewer?.DeepClone(),
        ["report"] = reportUrl,
        ["xlsx"] = xlsxUrl,
        ["currentName"] = currentName,
        ["previousName"] = previousName,
        ["project"] = Project,
        ["submission"] = Submission,
        ["date"] = Date,
        ["firm"] = Firm,
        ["sensitivity"] = CompareDocs.Sensitivities[Index(SensitivityIndex, CompareDocs.Sensitivities.Count)].Key,
        ["dpi"] = BatchCompare.Resolutions[Index(DpiIndex, BatchCompare.Resolutions.Count)].Dpi,
        ["comments"] = Comments,
    };

    private static int Index(int i, int count) => Math.Clamp(i, 0, Math.Max(0, count - 1));

    private static string Str(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
}
