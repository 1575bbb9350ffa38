/*
 * Builds the text, file names and JSON arguments for issuing a bulletin, and reads the shell's
 * JSON replies back into records. DetectScript reports which shell functions exist. CandidatesArgs
 * feeds CandidatesBody, and ParseCandidates turns its reply into the list that InitialPicks
 * pre-checks. IssueOptions, through IssueArgs or with an issue object and url for the set path,
 * carries the chosen picks and cover fields. ParseResult reads what was written, and DoneBody
 * phrases it.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// Packages clouded markups as a numbered bulletin: a cover letter, a
/// transmittal and the revised sheets, with the revision added to the
/// schedule.
internal static class IssueBulletin
{
    public const string MenuTitle = "Issue Bulletin…";

    public const string MenuTip =
        "Package clouded changes as a numbered bulletin: a cover letter, a "
        + "transmittal and the revised sheets, with the revision added to the "
        + "schedule";

    public const string SheetTitle = "Issue Bulletin";
    public const string KindLabel = "Kind";
    public const string NumberLabel = "Number";
    public const string DateLabel = "Date";
    public const string SubjectLabel = "Subject";
    public const string ProjectLabel = "Project";
    public const string ToLabel = "To";
    public const string FromLabel = "From";
    public const string RevisionLabel = "Revision";

    public const string RevisionTip =
        "The revision the bulletin adds to the schedule; empty: the highest "
        + "one picked";

    public const string ChangesLabel = "Changes";
    public const string LetterLabel = "Letter";

    // The leading check column, with no header label.
    public const string UseColumn = "";
    public const string SheetColumn = "Sheet";
    public const string RevColumn = "Rev";
    public const string DescriptionColumn = "Description";
    public const string SelectAll = "Select All";
    public const string SelectNone = "Select None";
    public const string CoverLetter = "Cover letter";
    public const string TransmittalBox = "Transmittal";
    public const string TagBox = "Add the revision to the schedule and the sheets' title blocks";
    public const string CancelButton = "Cancel";
    public const string IssueButton = "Issue…";

    public const string NoClouds =
        "There are no revision clouds to put in a bulletin. Draw them with "
        + "Markups ▸ Revisions ▸ Revision Cloud first.";

    public const string SaveTitle = "Save the bulletin";
    public const string FailedTitle = "Couldn't write the bulletin";
    public const string ReadFailedTitle = "Couldn't read the revision clouds";
    public const string StoppedTitle = "Bulletin stopped";
    public const string StoppedBody = "The files after the one in hand were not read. Nothing was written.";
    public const string ShowInExplorer = "Show in Explorer";
    public const string ShowInFiles = "Show in Files";
    public const string OkButton = "OK";
    public const string OpenTarget = "is open. Choose another name for the bulletin.";

    public const string ScanTitle = "Reading the revision clouds";
    public const string ScanVerb = "Reading";
    public const string IssuingTitle = "Issuing the bulletin";
    public const string IssuingVerb = "Issuing";

    public const string Function = "bulletin.candidates";

    /// <summary>
    /// Evaluates to a JSON array of two booleans. The first is true when the per-document
    /// candidates function exists; the second only when both batch functions exist.
    /// </summary>
    public const string DetectScript =
        "JSON.stringify([!!(window.allelin && window.allelin.bulletin && typeof window.allelin.bulletin.candidates === 'function'), "
        + "!!(window.allelin && window.allelin.batch && typeof window.allelin.batch.bulletinChanges === 'function' && typeof window.allelin.batch.issueBulletin === 'function')])";

    /// <summary>
    /// The identifiers in these bodies must match the argument keys built below: CandidatesArgs and
    /// IssueArgs both put their options under "o".
    /// </summary>
    public const string CandidatesBody = "return await window.allelin.bulletin.candidates(o);";
    public const string IssueBody = "return await window.allelin.bulletin.issue(o);";
    public const string SetChangesBody = "return await window.allelin.batch.bulletinChanges(files, args);";
    /// <summary>
    /// args.url is read here, but IssueOptions adds "url" only when a non-null url is passed in.
    /// </summary>
    public const string SetIssueBody = "return await window.allelin.batch.issueBulletin(files, args.url, args);";

    /// The bulletin's name: the kind and its number ("Bulletin 4").
    public static string Name(string kind, string number)
        => ((kind.Trim() is { Length: > 0 } k ? k : "Bulletin") + " " + number.Trim()).Trim();

    /// The bulletin's file name: "Bulletin 4.pdf".
    public static string FileName(string kind, string number)
        => SafeFileName(Name(kind, number)) + ".pdf";

    private static string SafeFileName(string name)
    {
        // Adds the listed characters to the platform's invalid set, so the same characters are
        // replaced on every platform; the set ignores any overlap.
        var bad = new HashSet<char>(System.IO.Path.GetInvalidFileNameChars())
        {
            '/', '\\', ':', '*', '?', '"', '<', '>', '|',
        };
        // Each invalid character becomes '-', so "ASI 3/4" gives "ASI 3-4".
        string cleaned = new(name.Select(c => bad.Contains(c) ? '-' : c).ToArray());
        cleaned = cleaned.Trim();
        // Falls back to "Bulletin" if nothing is left after replacing and trimming.
        return cleaned.Length > 0 ? cleaned : "Bulletin";
    }

    /// The count under the picked list: "3 changes on 2 sheets".
    public static string CountLine(IEnumerable<BulletinChange> picked)
    {
        var list = picked.ToList();
        // Sheets are counted by distinct SheetKey, compared ordinally. Three changes, two of them
        // with key "A1", give "3 changes on 2 sheets".
        return $"{SetText.Plural(list.Count, "change")} on {SetText.Plural(list.Select(c => c.SheetKey).Distinct(StringComparer.Ordinal).Count(), "sheet")}";
    }

    /// The result shown after the files are written. The revision line is
    /// said only when the revision was added, and failed files are counted.
    public static string DoneTitle(string name) => name + " is written";

    public static string DoneBody(BulletinResult r, bool revisionAdded)
    {
        var tail = new StringBuilder();
        tail.Append($"{SetText.Plural(r.Changes, "change")} on {SetText.Plural(r.Sheets, "sheet")}, {SetText.Plural(r.Pages, "page")}.");
        // The revision sentence needs both the caller's flag and a non-empty revision in the
        // result.
        if (revisionAdded && r.Revision.Length > 0)
            tail.Append($" Revision {r.Revision} is in the schedule and on the sheets.");
        if (r.Failed > 0) tail.Append(" " + SetText.Plural(r.Failed, "file") + " couldn't be read.");
        return tail.ToString();
    }

    /// The kinds offered until the shell says otherwise.
    public static readonly IReadOnlyList<string> DefaultKinds = ["Bulletin", "ASI", "Addendum"];

    /// The picks to start checked: the clouds already on the current
    /// revision number (case-insensitively), or every cloud when none carry
    /// it yet.
    public static IReadOnlyList<string> InitialPicks(BulletinCandidates c)
    {
        // With an empty Current nothing matches, so every cloud is picked. With Current "B", a
        // cloud numbered "b" matches but one numbered "C" does not.
        var onCurrent = c.Changes
            .Where(x => c.Current.Length > 0 && string.Equals(x.Number, c.Current, StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Id).ToList();
        // Returns change ids, the same values IssueOptions later sends as "picks".
        return onCurrent.Count > 0 ? onCurrent : c.Changes.Select(x => x.Id).ToList();
    }

    /// Today's date for the cover letter: yyyy-MM-dd.
    public static string Today(DateTimeOffset now)
        => now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// The project name put on the cover.
    public static string ProjectName(string setFolder, string documentPath)
        => IssueReview.Stem(setFolder, documentPath);

    /// Issuing may run for minutes.
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);

    public static (bool New, bool Batch) ParseDetect(string json) => SetCheck.ParseDetect(json);

    /// <summary>
    /// The options object is left empty, under the "o" name that CandidatesBody reads.
    /// </summary>
    public static JsonObject CandidatesArgs() => new() { ["o"] = new JsonObject() };

    /// The set-scope verb's arguments.
    public static JsonObject SetChangesArgs(JsonObject issue) => new() { ["issue"] = issue.DeepClone() };

    /// The packaging inputs. Nulls are left out.
    public static JsonObject IssueOptions(
        BulletinRequest r, JsonArray? index, JsonObject? issue, string? url)
    {
        // Kind and LetterText go out as given; the other text fields are trimmed.
        var o = new JsonObject
        {
            ["picks"] = new JsonArray(r.Picks.Select(p => (JsonNode?)p).ToArray()),
            ["kind"] = r.Kind,
            ["number"] = r.Number.Trim(),
            ["title"] = r.Subject.Trim(),
            ["date"] = r.Date.Trim(),
            ["project"] = r.Project.Trim(),
            ["to"] = r.To.Trim(),
            ["from"] = r.From.Trim(),
            ["letterText"] = r.LetterText,
            ["revision"] = r.Revision.Trim(),
            ["letter"] = r.Letter,
            ["transmittal"] = r.Transmittal,
            ["tag"] = r.Tag,
        };
        // The firm is sent only when set.
        if (r.Firm.Trim().Length > 0) o["firm"] = r.Firm.Trim();
        // DeepClone is needed because a JsonNode can belong to only one parent. Attaching the
        // caller's node directly would throw if it already sits in another tree.
        if (index != null) o["index"] = index.DeepClone();
        if (issue != null) o["issue"] = issue.DeepClone();
        if (url != null) o["url"] = url;
        return o;
    }

    /// <summary>
    /// No issue object or url is passed here, so neither key appears in these options.
    /// </summary>
    public static JsonObject IssueArgs(BulletinRequest r, JsonArray? index) =>
        new() { ["o"] = IssueOptions(r, index, null, null) };

    public static JsonObject? Object(JsonElement value)
    {
        // Malformed JSON text yields null instead of an exception.
        try
        {
            // A string reply is treated as JSON text and an object reply is re-read from its raw
            // text. Any other kind, such as null, an array or a number, gives null.
            string? text = value.ValueKind == JsonValueKind.String ? value.GetString()
                : value.ValueKind == JsonValueKind.Object ? value.GetRawText() : null;
            // Valid JSON that is not an object, such as an array, also becomes null through the
            // 'as' cast.
            return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text) as JsonObject;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { return null; }
    }

    /// <summary>
    /// An unreadable reply gives the empty candidates rather than null.
    /// </summary>
    public static BulletinCandidates ParseCandidates(JsonElement value)
        => Object(value) is { } o ? ParseCandidates(o) : BulletinCandidates.Empty;

    public static BulletinCandidates ParseCandidates(JsonObject o)
    {
        var changes = new List<BulletinChange>();
        // A missing or non-array "changes" is treated as an empty list, and non-object entries are
        // skipped by OfType.
        if (o["changes"] is not JsonArray list) list = [];
        foreach (var node in list.OfType<JsonObject>())
        {
            string id = PageTools.Str(node["id"]);
            // Entries without an id are dropped, because picks refer to changes by id.
            if (id.Length == 0) continue;
            int page = PageTools.Int(node["page"], 0);
            string sheet = PageTools.Str(node["sheet"]);
            string name = PageTools.Str(node["sheetName"]);
            // The display name falls back to the sheet number, then to a one-based page label:
            // page 0 with no sheet gives "Sheet 1".
            if (name.Length == 0) name = sheet.Length > 0 ? sheet : "Sheet " + (page + 1).ToString(CultureInfo.InvariantCulture);
            changes.Add(new BulletinChange(
                id, page, sheet, name,
                PageTools.Str(node["title"]),
                PageTools.Str(node["number"]),
                PageTools.Str(node["description"]),
                PageTools.Str(node["file"]),
                PageTools.Str(node["fileKey"])));
        }
        if (o["revisions"] is not JsonArray rs) rs = [];
        // Revisions may arrive as objects carrying "number" or as plain values. Duplicates are
        // compared case-insensitively, and Distinct keeps the first spelling seen.
        var numbers = rs.Select(e => e is JsonObject b ? PageTools.Str(b["number"]) : PageTools.Str(e))
            .Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (o["kinds"] is not JsonArray ks) ks = [];
        // An empty result here is replaced with DefaultKinds when the record is built.
        var kinds = ks.Select(PageTools.Str).Where(k => k.Length > 0).ToList();
        string next = PageTools.Str(o["next"]);
        // Only a JSON boolean true counts, so a string "true" reads as not cancelled.
        bool cancelled = o["cancelled"] is JsonValue b && b.TryGetValue(out bool flag) && flag;
        // A missing or empty "next" becomes "1".
        return new BulletinCandidates(
            changes,
            numbers,
            PageTools.Str(o["current"]),
            next.Length > 0 ? next : "1",
            kinds.Count > 0 ? kinds : DefaultKinds,
            PageTools.Str(o["letter"]),
            cancelled);
    }

    public static BulletinResult? ParseResult(JsonElement value)
        => Object(value) is { } o ? ParseResult(o) : null;

    public static BulletinResult ParseResult(JsonObject o)
    {
        // Same rule as for candidates: a flag is set only by a real JSON true.
        bool Flag(string k) => o[k] is JsonValue b && b.TryGetValue(out bool f) && f;
        // A missing or non-finite byte count becomes 0, and a fractional one is truncated, so
        // 1234.9 gives 1234. Counts that are missing or unreadable fall back to 0 through the Int
        // defaults.
        return new BulletinResult(
            (Styles.Number(o["bytes"]) is { } bytes && double.IsFinite(bytes)) ? (long)bytes : 0,
            PageTools.Int(o["pages"], 0),
            PageTools.Int(o["sheets"], 0),
            PageTools.Int(o["changes"], 0),
            PageTools.Str(o["name"]),
            PageTools.Str(o["revision"]),
            Flag("added"),
            Flag("cancelled"),
            PageTools.Int(o["failed"], 0),
            o["issue"] as JsonObject);
    }
}
