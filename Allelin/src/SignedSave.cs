using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Saving a signed PDF: a save that rewrites it breaks its signatures, so the user is asked
/// first (save anyway, save a copy, cancel); a certified file can only be copied.
/// </summary>
internal static class SignedSave
{
    /// <summary>Saves over the signed file, breaking its signatures.</summary>
    public const string SaveAnywayLinux = "window.allelin.save({ signed: 'anyway' }); 0";

    /// <summary>Saves to the copy target the scheme was given, leaving the signed file as it is.</summary>
    public const string SaveCopyLinux = "window.allelin.save({ signed: 'copy' }); 0";

    /// <summary>The same two saves on Windows, where a save the page refuses is posted back as shellSaveFailed.</summary>
    public static string SaveAnywayWindows => Reported("{ signed: 'anyway' }");
    public static string SaveCopyWindows => Reported("{ signed: 'copy' }");

    private static string Reported(string options) =>
        $"Promise.resolve(window.allelin.save({options})).catch(function (e) {{ window.chrome.webview.postMessage({{ type: 'shellSaveFailed', text: String(e && e.message || e) }}); }}); 0";

    public static SavePlan? ParsePlan(JsonElement value) => SavePlan.Parse(value);

    /// <summary>Whether the plan asks before saving.</summary>
    public static bool NeedsAsk(SavePlan? plan) => plan is not null && (plan.Reasons.Count > 0 || plan.CertifiedRefusal);

    /// <summary>A save the page held back because the file is signed: its plan, from the
    /// saveFailed message's "signed" member; null for any other failure.</summary>
    public static SavePlan? FromFailure(JsonElement message) =>
        message.ValueKind == JsonValueKind.Object && message.TryGetProperty("signed", out var signed)
        && signed.ValueKind == JsonValueKind.Object
            ? SavePlan.From(JsonNode.Parse(signed.GetRawText()) as JsonObject)
            : null;

    /// <summary>A canned answer (for runs without a person): "anyway", "cancel", or
    /// "copy" with an optional ":path".</summary>
    public static (SignedChoice, string?)? Answer(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var colon = text.IndexOf(':');
        var word = (colon < 0 ? text : text[..colon]).Trim().ToLowerInvariant();
        var path = colon < 0 ? null : text[(colon + 1)..].Trim() is { Length: > 0 } p ? p : null;
        return word switch
        {
            "anyway" or "save" => (SignedChoice.SaveAnyway, null),
            "copy" => (SignedChoice.SaveCopy, path),
            "cancel" => (SignedChoice.Cancel, null),
            _ => null,
        };
    }

    /// <summary>The reasons as a short clause for the log.</summary>
    public static string Why(IReadOnlyList<string> reasons) => reasons.Count == 0 ? "" : " (" + string.Join("; ", reasons) + ")";

    public static string Title(string? name) => "“" + (name ?? "This PDF") + "” is signed";

    public static string Body(IReadOnlyList<string> reasons) =>
        "Saving over it breaks its signatures" + (reasons.Count > 0 ? ": " + string.Join("; ", reasons) : "")
        + ". Save a copy to keep the signed file as it is.";

    public static string CertifiedTitle(string? name) => "“" + (name ?? "This PDF") + "” is certified";

    public static string CertifiedBody(string message) =>
        (message.Length > 0 ? message + " " : "") + "Its certification allows no such change, so the changes can only be saved as a copy.";
}
