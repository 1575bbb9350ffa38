using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Detect Revisions (one drawing, or every file of a set): the page reads the revision tables of
/// the title blocks, sheet by sheet, and answers
/// <c>{ sheets: ["A-101", …], rows: [{ sheet, number, description, date }], schedule: [{ number, description, date }] }</c>
/// — each revision as read on each sheet, and the revisions the schedule holds already. Here the readings are
/// gathered into one proposal per revision number, disagreements are named, and what is applied is built.</summary>
internal static class DetectRevisions
{
    public const string NumberField = "No.";
    public const string DescriptionField = "Description";
    public const string DateField = "Date";

    /// <summary>Reads the page's answer (an object, or that as a JSON string); anything else proposes nothing.</summary>
    public static DetectedRevisions Parse(JsonElement value)
    {
        JsonObject? o;
        try
        {
            o = value.ValueKind == JsonValueKind.String ? JsonNode.Parse(value.GetString() is { Length: > 0 } s ? s : "null") as JsonObject
                : value.ValueKind == JsonValueKind.Object ? JsonNode.Parse(value.GetRawText()) as JsonObject : null;
        }
        catch (JsonException) { o = null; }
        if (o == null) return DetectedRevisions.Empty;
        var sheets = (o["sheets"] as JsonArray ?? []).Select(PageTools.Str).ToList();
        var readings = new List<(int Sheet, string Number, string Description, string Date)>();
        foreach (var n in o["rows"] as JsonArray ?? [])
        {
            if (n is not JsonObject r) continue;
            var number = Clean(PageTools.Str(r["number"]));
            var sheet = PageTools.Int(r["sheet"], -1);
            // A reading without a number, or of a sheet not listed, can't be placed.
            if (number.Length == 0 || sheet < 0 || sheet >= sheets.Count) continue;
            readings.Add((sheet, number, Clean(PageTools.Str(r["description"])), Clean(PageTools.Str(r["date"]))));
        }
        var schedule = new Dictionary<string, (string Description, string Date)>(StringComparer.OrdinalIgnoreCase);
        foreach (var n in o["schedule"] as JsonArray ?? [])
            if (n is JsonObject r && Clean(PageTools.Str(r["number"])) is { Length: > 0 } number)
                schedule[number] = (Clean(PageTools.Str(r["description"])), Clean(PageTools.Str(r["date"])));
        return new DetectedRevisions(Gather(readings, schedule), sheets);
    }

    /// <summary>One proposal per revision number (numbers compared without case), in revision order. The
    /// description and date are the ones most sheets read (the first read on a tie); sheets that read them
    /// otherwise, or a schedule entry of that number that says something else, are named in the conflict.
    /// A revision the schedule already holds as read is not ticked.</summary>
    public static IReadOnlyList<RevisionProposal> Gather(
        IReadOnlyList<(int Sheet, string Number, string Description, string Date)> readings,
        IReadOnlyDictionary<string, (string Description, string Date)> schedule)
    {
        var proposals = new List<RevisionProposal>();
        foreach (var group in readings.GroupBy(r => r.Number, StringComparer.OrdinalIgnoreCase))
        {
            var list = group.ToList();
            string Most(Func<(int Sheet, string Number, string Description, string Date), string> field)
                => list.Select(field).Where(v => v.Length > 0).GroupBy(v => v, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count()).Select(g => g.First()).FirstOrDefault() ?? "";
            var description = Most(r => r.Description);
            var date = Most(r => r.Date);
            var sheets = list.Select(r => r.Sheet).Distinct().Order().ToList();
            var differing = list.Where(r => (r.Description.Length > 0 && !Same(r.Description, description))
                    || (r.Date.Length > 0 && !Same(r.Date, date)))
                .Select(r => r.Sheet).Distinct().Count();
            var conflict = differing > 0 ? $"{SetText.Plural(differing, "sheet")} read it otherwise" : "";
            // The schedule's spelling of the number, when it holds it; else the one most sheets read.
            var number = schedule.Keys.FirstOrDefault(k => Same(k, list[0].Number)) ?? Most(r => r.Number);
            var use = true;
            if (schedule.TryGetValue(number, out var held))
            {
                if (Same(held.Description, description) && (held.Date.Length == 0 || date.Length == 0 || Same(held.Date, date)))
                    use = false;
                else
                    conflict = (conflict.Length > 0 ? conflict + "; " : "") + "the schedule has “" + held.Description + "”";
            }
            proposals.Add(new RevisionProposal(use, number, description, date, sheets, conflict));
        }
        return proposals.OrderBy(p => p.Number, RevisionOrder.Instance).ToList();
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whitespace runs become one space; the ends are trimmed.</summary>
    private static string Clean(string s) => string.Join(' ', s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Revision numbers in their natural order: numbers by value (2 before 10), letters after, by text.</summary>
    private sealed class RevisionOrder : IComparer<string>
    {
        public static readonly RevisionOrder Instance = new();

        public int Compare(string? a, string? b)
        {
            bool na = int.TryParse(a, NumberStyles.Integer, CultureInfo.InvariantCulture, out var x);
            bool nb = int.TryParse(b, NumberStyles.Integer, CultureInfo.InvariantCulture, out var y);
            if (na && nb) return x.CompareTo(y);
            if (na != nb) return na ? -1 : 1;
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>A proposal with one field edited in the table; a number is cleaned like one read.</summary>
    public static RevisionProposal Edited(RevisionProposal p, string field, string text) => field switch
    {
        NumberField => p with { Number = Clean(text) },
        DescriptionField => p with { Description = text.Trim() },
        DateField => p with { Date = text.Trim() },
        _ => p,
    };

    public static string UseLabel(string number) => "Add revision " + number;

    /// <summary>The sheets a proposal was read on, by name.</summary>
    public static string SheetNames(RevisionProposal p, IReadOnlyList<string> sheets)
        => string.Join(", ", p.Sheets.Where(i => i >= 0 && i < sheets.Count).Select(i => sheets[i]));

    public static string Note(RevisionProposal p, IReadOnlyList<string> sheets)
        => p.HasConflict ? p.Conflict : p.Use ? "" : "In the schedule";

    public static int UseCount(IReadOnlyList<RevisionProposal> rows) => rows.Count(r => r.Use);

    /// <summary>Something is ticked, and every ticked row has a number, no two the same.</summary>
    public static bool CanApply(IReadOnlyList<RevisionProposal> rows)
    {
        var used = rows.Where(r => r.Use).ToList();
        return used.Count > 0 && used.All(r => r.Number.Length > 0)
            && used.Select(r => r.Number).Distinct(StringComparer.OrdinalIgnoreCase).Count() == used.Count;
    }

    public static string ApplyButton(int count) => count == 0 ? "Add" : "Add " + SetText.Plural(count, "Revision");

    public static string LookingSet(int files) => $"Reading the title blocks of {SetText.Plural(files, "file")}…";

    public static string Failed(string error) => "Couldn't read the title blocks: " + error;

    public static string Summary(DetectedRevisions found, IReadOnlyList<RevisionProposal> rows)
        => found.Rows.Count == 0
            ? "No revision tables were found in the title blocks."
            : $"{SetText.Plural(found.Rows.Count, "revision")} read on {SetText.Plural(found.Sheets.Count, "sheet")}; "
              + $"{UseCount(rows)} ticked to add to the schedule, with each sheet tagged with the revisions it lists.";

    /// <summary>The sheets where nothing ticked was read.</summary>
    public static string SheetsLine(IReadOnlyList<string> sheets, IReadOnlyList<RevisionProposal> rows)
    {
        var covered = rows.Where(r => r.Use).SelectMany(r => r.Sheets).ToHashSet();
        var none = Enumerable.Range(0, sheets.Count).Where(i => !covered.Contains(i)).Select(i => sheets[i]).ToList();
        return none.Count == 0 || sheets.Count == 0 ? ""
            : "No revision to add on " + (none.Count <= 6 ? string.Join(", ", none) : $"{none.Count} sheets") + ".";
    }

    /// <summary>What window.allelin.applyDetectedRevisions(o) takes: the ticked revisions (as edited, each
    /// with the sheets to tag and, when the number was edited, the number as read) and the sheet names.</summary>
    public static JsonObject ApplyArgs(IReadOnlyList<RevisionProposal> rows, IReadOnlyList<string> sheets, IReadOnlyList<RevisionProposal> detected)
    {
        var revisions = new JsonArray();
        for (var i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            if (!r.Use) continue;
            var o = new JsonObject
            {
                ["number"] = r.Number,
                ["description"] = r.Description,
                ["date"] = r.Date,
                ["sheets"] = new JsonArray([.. r.Sheets.Select(s => (JsonNode)s)]),
            };
            if (i < detected.Count && detected[i].Number != r.Number) o["read"] = detected[i].Number;
            revisions.Add(o);
        }
        return new JsonObject
        {
            ["o"] = new JsonObject { ["revisions"] = revisions, ["sheets"] = new JsonArray([.. sheets.Select(s => (JsonNode)s)]) },
        };
    }

    /// <summary>The set's files for batch.detectRevisions(files).</summary>
    public static JsonObject SetFindArgs(IReadOnlyList<JsonObject> files) => new() { ["files"] = SetBatch.FilesArg(files) };

    /// <summary>The args batch.applyDetectedRevisions(args, files) takes: what the dialog answered.</summary>
    public static JsonObject SetApplyArgs(JsonObject options)
        => (options["o"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject();

    /// <summary>The set run's report: revisions added to how many files, and the files that failed.</summary>
    public static (string Title, string Body) SetReport(IReadOnlyList<BatchResult> results, JsonObject extra, string? error)
    {
        if (error != null) return ("Couldn't add the revisions", error);
        var changed = results.Count(r => r.Ok && r.Saved);
        var title = SetText.Cancelled(results) ? "Detect Revisions stopped" : "Revisions added";
        return (title, $"The revisions were added to {SetText.Plural(changed, "file")} of {results.Count}." + SetText.Failures(results));
    }
}
