using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The page scripts the RFI log runs in the drawing view, and how their replies are read.
/// </summary>
internal static class RfiPage
{
    public const string MakeFunction = "rfi.make";
    public const string SetFunction = "rfi.set";
    public const string ExportPdfFunction = "rfi.exportPdf";
    public const string ExportXlsxFunction = "rfi.exportXlsx";

    /// <summary>
    /// This yields an empty array when the page object is not loaded yet. Names come back prefixed
    /// with "rfi." so they can be matched against the constants above.
    /// </summary>
    public const string FunctionNamesScript =
        "(window.allelin && window.allelin.rfi ? Object.keys(window.allelin.rfi)" +
        ".filter(function (k) { return typeof window.allelin.rfi[k] === 'function'; })" +
        ".map(function (k) { return 'rfi.' + k; }) : [])";

    /// <summary>
    /// These bodies use free names (kind, id, fields, options), so they must be run with arguments
    /// of exactly those names.
    /// </summary>
    public const string MakeBody = "return JSON.parse(window.allelin.rfi.make(null, kind));";
    public const string UnmakeBody = "return JSON.parse(window.allelin.rfi.unmake(null));";
    public const string GetBody = "return JSON.parse(window.allelin.rfi.get(id));";
    public const string SetBody = "return JSON.parse(window.allelin.rfi.set(id, fields));";
    public const string LogBody = "return JSON.parse(window.allelin.rfi.log(options));";
    public const string CountsBody = "return JSON.parse(window.allelin.rfi.counts());";
    public const string ExportXlsxBody = "return JSON.parse(window.allelin.rfi.exportXlsx(options));";
    /// <summary>
    /// This is the only body that awaits, and it returns the page's value without JSON.parse.
    /// </summary>
    public const string ExportPdfBody = "return await window.allelin.rfi.exportPdf(options);";

    /// <summary>
    /// Arms the callout tool for an RFI or a submittal, clearing the selection first
    /// when asked, then applies the given style if there is one.
    /// </summary>
    public static string ToolScript(string kind, bool selected, JsonNode style)
    {
        // Selecting an empty array clears the selection before the tool is armed.
        string script = selected ? Js.Statement("select", new JsonArray()) : "";
        script += Js.Statement("setTool", "callout", new JsonObject
        {
            ["sticky"] = false,
            ["rfi"] = kind == RfiRules.SubmittalKind ? RfiRules.SubmittalKind : RfiRules.RfiKind,
        });
        if (style != null) script += Js.Statement("setStyle", style.DeepClone());
        return script;
    }

    /// <returns>Whether it armed, and either the new annotation's id or why not.</returns>
    public static (bool Ok, string Id, string Reason) MakeResult(JsonElement v)
    {
        // A missing or non-object reply counts as a failure with a fixed reason.
        if (v.ValueKind != JsonValueKind.Object) return (false, "", "The drawing view didn't answer.");
        var ids = v.TryGetProperty("ids", out var a) ? a : default;
        // Only the first id is used. An empty array or a non-string first entry gives "".
        return (RfiRules.Bool(v, "ok"),
            ids.ValueKind == JsonValueKind.Array && ids.GetArrayLength() > 0 && ids[0].ValueKind == JsonValueKind.String
                ? ids[0].GetString() ?? "" : "",
            RfiRules.Str(v, "reason"));
    }

    /// <summary>Why the page refused to fill the form, or null when it didn't.</summary>
    public static string? SetRefusal(JsonElement v)
    {
        if (v.ValueKind != JsonValueKind.Object) return "The drawing view didn't answer.";
        if (RfiRules.Bool(v, "ok")) return null;
        var reason = RfiRules.Str(v, "reason");
        // A refusal always carries some text, even when the page gives no reason.
        return reason.Length == 0 ? "The change wasn't made." : reason;
    }

    /// <summary>
    /// "rfiLog" marks log exports both here and in the message kind below.
    /// </summary>
    public static bool IsLogFailure(string? message) => message == "rfiLog";

    /// <summary>
    /// The workbook builder answering in JSON, with the file as base64 inside it.
    /// </summary>
    public static byte[]? WorkbookBytes(JsonElement v, out string error)
    {
        // This is set first so every null return carries a message. Missing or empty data decodes
        // to zero bytes, which counts as no workbook.
        error = "The page gave no workbook.";
        if (v.ValueKind != JsonValueKind.Object) return null;
        var message = RfiRules.Str(v, "error");
        if (message.Length > 0) { error = message; return null; }
        try
        {
            var bytes = Convert.FromBase64String(RfiRules.Str(v, "data"));
            return bytes.Length == 0 ? null : bytes;
        }
        catch (FormatException e) { error = e.Message; return null; }
    }

    public static bool IsLogExport(JsonElement m) => RfiRules.Str(m, "kind") == "rfiLog";

    public static readonly TimeSpan ExportTimeout = TimeSpan.FromMinutes(10);
}
