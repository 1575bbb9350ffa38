using System.Text;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Export Markups as SVG: build the web view's arguments, read the text that comes back, offer the
/// choosers' drawing choices, and save the text as a file at a chosen name.</summary>
internal static class SvgExport
{
    public const string Function = "exportSvg";
    public const string MarkupsMenu = "Markups as SVG…";
    public const string TraceMenu = "Trace Sheet as SVG…";
    public const string MarkupsTitle = "Export Markups as SVG";
    public const string TraceTitle = "Export Trace Sheet as SVG";
    public const string MarkupsToolTip = "This sheet's markups as an SVG drawing at the sheet's real size";
    public const string TraceToolTip = "The trace sheet you're drawing on, with its markups, as an SVG drawing at the sheet's real size";
    public const string Prompt = "At the sheet's real size in its units, pen widths and colours as drawn. A sheet without a scale is written "
        + "at its paper size.";
    public const string DrawingLabel = "Drawing underneath:";
    public const string FilterName = "SVG drawings";
    public const string FilterPattern = "*.svg";
    public const string FailedTitle = "Couldn't export as SVG";
    public const string FailedFallback = "The drawing view couldn't write the SVG.";
    public const string Body = "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); "
        + "return await window.allelin.exportSvg(o);";

    /// <summary>The choosers' "Drawing underneath" rows, by index.</summary>
    public static readonly (string Title, string Value)[] DrawingChoices =
    {
        ("None", "none"),
        ("As a Picture", "raster"),
        ("As Linework Where Possible", "vector"),
    };

    /// <summary>The value sent for a drawing choice; out-of-range choices mean "none".</summary>
    public static string DrawingValue(int choice) => choice >= 0 && choice < DrawingChoices.Length ? DrawingChoices[choice].Value : "none";

    /// <summary>The arguments sent to the page — the drawing choice, and whether to export the Trace Sheet.</summary>
    public static JsonObject Args(bool trace, int drawingChoice, JsonObject? sheetNames = null)
    {
        // The drawing choice is always sent. "trace" is added only when true, so a markups export
        // leaves the key out.
        var options = new JsonObject { ["drawing"] = DrawingValue(drawingChoice) };
        if (trace) options["trace"] = true;
        if (sheetNames is not null && sheetNames.Count > 0) options["sheetNames"] = sheetNames;
        return new JsonObject { ["o"] = options };
    }

    /// <summary>The suggested file name, derived from the document.</summary>
    public static string FileName(string? document, string? sheet, bool trace)
    {
        string baseName = document is not null ? Path.GetFileNameWithoutExtension(document) : "markups";
        // Here the sheet name is added whenever one is given, cleaned with DxfExport.Safe, e.g.
        // "report Level 2 trace.svg".
        string sheetName = string.IsNullOrEmpty(sheet) ? "" : " " + DxfExport.Safe(sheet);
        return $"{baseName}{sheetName} {(trace ? "trace" : "markups")}.svg";
    }

    /// <summary>The SVG text — and the page's one-line note about it, when there is one — from the page's answer,
    /// or null with the reason when it returned none.</summary>
    public static string Parse(PageCallResult answer, out string note, out string error)
    {
        // The note stays null unless the page supplies a non-empty one.
        note = null!;
        error = answer.Ok ? "" : answer.Error.Length > 0 ? answer.Error : FailedFallback;
        if (!answer.Ok) return null!;
        try
        {
            // This accepts the same two answer shapes as DxfExport.Parse: an object, or a string
            // holding one.
            JsonObject? root = answer.Value.ValueKind switch
            {
                System.Text.Json.JsonValueKind.Object => JsonNode.Parse(answer.Value.GetRawText()) as JsonObject,
                System.Text.Json.JsonValueKind.String => JsonNode.Parse(answer.Value.GetString() ?? "") as JsonObject,
                _ => null,
            };
            // Empty text counts as no answer and falls through to the fallback message.
            if (root?["text"] is JsonValue v && v.TryGetValue(out string? text) && text.Length > 0)
            {
                note = root["note"] is JsonValue n && n.TryGetValue(out string? asked) && asked.Length > 0 ? asked : null!;
                return text;
            }
        }
        catch (System.Text.Json.JsonException) { }
        // This is reached when the answer isn't an object, lacks text, or fails to parse. The
        // page's own error is used only when the call itself failed.
        error = FailedFallback;
        return null!;
    }

    /// <summary>Writes the text (UTF-8, no byte-order mark); the filesystem's message on failure.</summary>
    public static bool Write(string target, string text, out string error)
    {
        error = "";
        try
        {
            // Any file already at the target is replaced. Exceptions other than the two caught
            // below reach the caller.
            File.WriteAllText(target, text, new UTF8Encoding(false));
            return true;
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
}
