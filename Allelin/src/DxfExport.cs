using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Export Markups to DXF: build the web view's arguments, read what comes back (a JSON array of files,
/// each {page, sheet, text, units?, note?}), and save the file or files beside a chosen one.</summary>
internal static class DxfExport
{
    public const string Function = "exportDxf";
    public const string FileMenu = "Export Markups to DXF…";
    public const string SaveTitle = "Export Markups to DXF";
    public const string Prompt = "Markups in each sheet's model units from its scale (feet, inches, metres…), origin at the sheet's "
        + "lower-left corner. A sheet without a scale is written in points.";
    public const string ThisSheet = "This Sheet…";
    public const string EverySheet = "Every Sheet…";
    public const string BySubjectBox = "One layer per subject (else one per Allelin PDF layer)";
    public const string FilterName = "DXF drawings";
    public const string FilterPattern = "*.dxf";
    public const string FailedTitle = "Couldn't export to DXF";
    public const string FailedFallback = "The drawing view couldn't write the DXF.";
    public const string NothingTitle = "Nothing to export";
    public const string Body = "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); "
        + "return window.allelin.exportDxf(o);";

    /// <summary>The arguments sent to the page — sheet scope and the grouping.</summary>
    public static JsonObject Args(bool everySheet, bool bySubject, JsonObject? sheetNames = null)
    {
        var options = new JsonObject
        {
            ["sheets"] = everySheet ? "all" : "current",
            ["layerBy"] = bySubject ? "subject" : "layer",
        };
        if (sheetNames is not null && sheetNames.Count > 0)
        {
            options["sheetNames"] = sheetNames;
        }
        return new JsonObject { ["o"] = options };
    }

    /// <summary>The document's per-page labels, keyed by 0-based page index; pages without a label are left out.</summary>
    public static JsonObject SheetNames(DocumentModel model)
    {
        var names = new JsonObject();
        for (int index = 0; index < model.PageCount; index++)
        {
            string label = model.RawLabelFor(index).Trim();
            if (label is not null && label.Length > 0) names[index.ToString(System.Globalization.CultureInfo.InvariantCulture)] = label;
        }
        return names;
    }

    /// <summary>One exported file's slot in the answer: which sheet (0-based), its name and DXF text, its units,
    /// and the page's one-line note (null when there is none).</summary>
    public sealed record DxfFile(int Page, string Sheet, string Text, string Units, string? Note);

    /// <summary>The page's answer as the export's files — the JSON array's entries that carry text — or null
    /// with the reason when the page returned no usable answer.</summary>
    public static List<DxfFile>? Parse(PageCallResult answer, out string error)
    {
        // The error is set before the Ok check so a failed call carries the page's own message, or
        // the fallback when that message is empty.
        error = answer.Ok ? "" : answer.Error.Length > 0 ? answer.Error : FailedFallback;
        if (!answer.Ok) return null;
        JsonObject? root = null;
        try
        {
            // The answer may be the object itself or a JSON string that holds it. Any other kind,
            // or text that doesn't parse, leaves root null and ends in the fallback message.
            root = answer.Value.ValueKind switch
            {
                System.Text.Json.JsonValueKind.Object => JsonNode.Parse(answer.Value.GetRawText()) as JsonObject,
                System.Text.Json.JsonValueKind.String => JsonNode.Parse(answer.Value.GetString() ?? "") as JsonObject,
                _ => null,
            };
        }
        catch (System.Text.Json.JsonException) { }
        if (root?["files"] is not JsonArray files)
        {
            error = FailedFallback;
            return null;
        }
        var result = new List<DxfFile>();
        // Entries that aren't objects or lack a string "text" are skipped, so a successful call
        // can still give an empty list; Report then says there is nothing to export.
        foreach (var file in files.OfType<JsonObject>())
        {
            if (file["text"] is JsonValue t && t.TryGetValue(out string? text))
            {
                // A missing or non-integer page counts as page 0. The sheet name then falls back
                // to page + 1, so page 3 becomes "4".
                int page = file["page"] is JsonValue p && p.TryGetValue(out int index) ? index : 0;
                string sheet = file["sheet"] is JsonValue s && s.TryGetValue(out string? name) && name.Length > 0
                    ? name : (page + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                string units = file["units"] is JsonValue u && u.TryGetValue(out string? value) ? value : "";
                string? note = file["note"] is JsonValue n && n.TryGetValue(out string? asked) && asked.Length > 0
                    ? asked : null;
                result.Add(new DxfFile(page, sheet, text, units, note));
            }
        }
        return result;
    }

    /// <summary>A sheet name that's safe inside a file name: path, reserved and control characters become dashes,
    /// the ends are trimmed, and an empty result becomes "sheet".</summary>
    public static string Safe(string s)
    {
        const string bad = "/\\:?*\"<>|";
        // Path and reserved characters, and anything below a space, become "-" before trimming, so
        // "A/B: Plan" gives "A-B- Plan" and a name of only spaces gives "sheet".
        string cleaned = new string(s.Select(c => bad.Contains(c) || c < ' ' ? '-' : c).ToArray()).Trim();
        return cleaned.Length == 0 ? "sheet" : cleaned;
    }

    /// <summary>The suggested file name: the document's name, plus the sheet's when only one sheet is written
    /// ("report markups.dxf", "report Second Floor markups.dxf").</summary>
    public static string FileName(string? document, string? sheet, bool everySheet)
    {
        string name = document is not null ? Path.GetFileNameWithoutExtension(document) : "markups";
        // Only a single-sheet export names its sheet here; every-sheet names are built per file in
        // Targets.
        return !everySheet && !string.IsNullOrEmpty(sheet) ? name + " " + Safe(sheet) + " markups.dxf" : name + " markups.dxf";
    }

    /// <summary>Where each file goes: this sheet's one file is `target` itself; an every-sheet export keeps the
    /// chosen name's directory and base with each sheet's name put between, made unique (" 2", " 3"…) when two
    /// sheets share a name.</summary>
    public static List<string> Targets(string target, IReadOnlyList<DxfFile> files, bool everySheet)
    {
        // A single-sheet export writes only the first file, at the chosen path. With no files
        // there are no targets, and Write writes nothing and still returns true.
        if (!everySheet) return files.Count > 0 ? new List<string> { target } : new List<string>();
        string directory = Path.GetDirectoryName(target) ?? "";
        string stem = Path.GetFileNameWithoutExtension(target);
        // Names are compared ignoring case, so "Plan" and "plan" also collide.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        foreach (var file in files)
        {
            string name = stem + " - " + Safe(file.Sheet) + ".dxf";
            // The first copy keeps the plain name, and later ones count up from 2: "report -
            // Plan.dxf", "report - Plan 2.dxf", "report - Plan 3.dxf".
            for (int extra = 2; !used.Add(name); extra++) name = $"{stem} - {Safe(file.Sheet)} {extra}.dxf";
            result.Add(Path.Combine(directory, name));
        }
        return result;
    }

    /// <summary>Writes each file (UTF-8, no byte-order mark) at its `Targets` name; the written paths
    /// back out in step with the page's order, or the filesystem's message on a failure.</summary>
    public static bool Write(string target, IReadOnlyList<DxfFile> files, bool everySheet, out List<string> written, out string error)
    {
        written = new List<string>();
        error = "";
        // Targets lists its paths in the files' order, so targets[i] pairs with files[i].
        var targets = Targets(target, files, everySheet);
        for (int i = 0; i < targets.Count; i++)
        {
            // The first failure stops the loop. Files already written stay on disk and stay in
            // `written`. Other exception types reach the caller.
            try
            {
                File.WriteAllText(targets[i], files[i].Text, new UTF8Encoding(false));
                written.Add(targets[i]);
            }
            catch (IOException ex)
            {
                error = ex.Message;
                return false;
            }
            catch (UnauthorizedAccessException ex)
            {
                error = ex.Message;
                return false;
            }
        }
        return true;
    }

    /// <summary>The result line after a save: the file's (or files') name, plus the page's notes when there are
    /// any. Null for a single sheet without notes, where the message has nothing to add. Nothing to write (an
    /// empty answer) is said up front.</summary>
    public static (string Title, string Detail)? Report(IReadOnlyList<DxfFile> files, IReadOnlyList<string> written, bool everySheet)
    {
        if (files.Count == 0) return (NothingTitle, everySheet ? "No sheet has markups to write." : "This sheet has no markups to write.");
        // Notes are joined with spaces in the page's order, and pages without one are dropped.
        string note = string.Join(" ", files.Select(f => f.Note).Where(n => n is not null));
        if (!everySheet && note.Length == 0) return null;
        // The count comes from the paths written, not from the files received.
        string head = everySheet ? $"Exported {written.Count} DXF file{(written.Count == 1 ? "" : "s")}"
            : "Exported “" + Path.GetFileName(written.FirstOrDefault() ?? "") + "”";
        return (head, ((everySheet ? "One per sheet with markups. " : "") + note).Trim());
    }
}
