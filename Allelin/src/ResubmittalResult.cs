using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>What the resubmittal report's run did: the sheets compared and paired, the sheets that changed,
/// the reviewer's comments answered, the report's and the workbook's size, and whether it was stopped.</summary>
internal sealed record ResubmittalResult(int Sheets, int Paired, int Changed, int Comments, long ReportBytes, long XlsxBytes, bool Cancelled)
{
    /// <summary>Reads the run: its results (one a file) and its extra fields { paired, changed, comments,
    /// reportBytes, xlsxBytes }.</summary>
    public static ResubmittalResult From(IReadOnlyList<BatchResult> results, JsonObject extra)
    {
        long Long(string name) => extra[name] is JsonValue v && v.TryGetValue<double>(out var d) && double.IsFinite(d) ? (long)Math.Max(0, d) : 0;
        return new ResubmittalResult(
            results.Count(r => r.Ok),
            (int)Long("paired"), (int)Long("changed"), (int)Long("comments"),
            Long("reportBytes"), Long("xlsxBytes"),
            results.Any(r => r.Cancelled) || extra["cancelled"] is JsonValue c && c.TryGetValue<bool>(out var stop) && stop);
    }
}
