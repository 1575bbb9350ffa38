using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Hyperlinks on the sheet (window.allelin.links): what a link the page reports says, the words
/// the inspector and the status band show for it, the patches of its drawing, and the scripts that
/// draw, add, update, follow, pick for and remove links.
/// A link is <c>{ id, page, rect, markup?, border, colour, auto?, other?, target }</c>; its target
/// is <c>{ kind: 'page' | 'view' | 'url' | 'file', page?, fit?, region?, view?, href?, file?, filePage? }</c>.
/// </summary>
internal static class Links
{
    /// <summary>Where a link goes.</summary>
    public enum Kind { Page, View, Url, File }

    /// <summary>The kinds in the dialog's order: its rows assume page, view, web, file.</summary>
    public static readonly IReadOnlyList<(Kind Kind, string Label)> Kinds =
    [
        (Kind.Page, "Go to a sheet"), (Kind.View, "Go to a view"), (Kind.Url, "Open a web address"), (Kind.File, "Open a file"),
    ];

    /// <summary>How a page link shows its sheet.</summary>
    public static readonly IReadOnlyList<(string Fit, string Label)> Fits =
    [
        ("page", "Whole sheet"), ("width", "Sheet width"), ("region", "A region of it"),
    ];

    /// <summary>How a link is drawn on the sheet.</summary>
    public static readonly IReadOnlyList<(string Border, string Label)> Borders =
    [
        ("none", "None"), ("thin", "Thin"), ("thick", "Thick"), ("dashed", "Dashed"),
    ];

    public const string DefaultBorder = "thin";
    public const string DefaultColour = "#1E64C8";

    public static int KindIndex(Kind kind) => Math.Max(0, Kinds.ToList().FindIndex(k => k.Kind == kind));

    public static int FitIndex(string fit) => Math.Max(0, Fits.ToList().FindIndex(f => f.Fit == fit));

    public static int BorderIndex(string border) => Math.Max(0, Borders.ToList().FindIndex(b => b.Border == BorderKey(border)));

    /// <summary>A border as stored: one of <see cref="Borders"/>, anything else the default.</summary>
    public static string BorderKey(string? border) =>
        Borders.Any(b => b.Border == border) ? border! : DefaultBorder;

    public static string BorderOf(JsonObject link) => BorderKey(Text(link, "border"));

    /// <summary>The link's colour, or the default blue when it has none that reads.</summary>
    public static string ColourOf(JsonObject link) =>
        Text(link, "colour") is { Length: 7 } c && c[0] == '#' ? c.ToUpperInvariant() : DefaultColour;

    /// <summary>The drawing patch for a border; the colour goes with it, so one patch draws the link whole.</summary>
    public static JsonObject BorderPatch(string border, string colour) =>
        new() { ["border"] = BorderKey(border), ["colour"] = colour };

    public static JsonObject ColourPatch(string colour, string border) => BorderPatch(border, colour);

    /// <summary>The link the page selected, or null when the selection was cleared.</summary>
    public static JsonObject? SelectionOf(JsonElement m) => LinkIn(m);

    /// <summary>The link the page asks to edit (a double-click), or null.</summary>
    public static JsonObject? EditOf(JsonElement m) => LinkIn(m);

    private static JsonObject? LinkIn(JsonElement m) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty("link", out var link) && link.ValueKind == JsonValueKind.Object
            && JsonNode.Parse(link.GetRawText()) is JsonObject o && Text(o, "id").Length > 0 ? o : null;

    /// <summary>The numbers of an array member; anything that isn't a number is left out.</summary>
    public static IReadOnlyList<double> Numbers(JsonElement m, string key) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty(key, out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Number).Select(e => e.GetDouble()).ToList()
            : [];

    /// <summary>What the page answers when asked which of links and spaces it has.</summary>
    public sealed record Detected(bool Links, bool Spaces);

    public static Detected ParseDetect(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is JsonArray a && a.Count >= 2)
                return new(a[0] is JsonValue l && l.TryGetValue(out bool links) && links,
                           a[1] is JsonValue s && s.TryGetValue(out bool spaces) && spaces);
        }
        catch (JsonException) { }
        return new(false, false);
    }

    /// <summary>The status band's words for the link under the pointer: where it goes.</summary>
    public static string HoverText(string target) => target.Trim().Length == 0 ? "" : "Link to " + target.Trim();

    /// <summary>The band's right-hand text: the hovered link while there is one, else what it says otherwise.</summary>
    public static string Band(string hover, string right) => hover.Length > 0 ? hover : right;

    /// <summary>The sheets' names for the lists, one per sheet ("Sheet 3" where a sheet has none).</summary>
    public static IReadOnlyList<string> Labels(int count, Func<int, string> labelFor) =>
        Enumerable.Range(0, Math.Max(0, count))
            .Select(i => labelFor(i) is { Length: > 0 } label ? label : "Sheet " + (i + 1).ToString(CultureInfo.CurrentCulture))
            .ToList();

    public static IEnumerable<string> SheetChoices(IReadOnlyList<string> labels, int count) =>
        Enumerable.Range(0, Math.Max(0, count)).Select(i => i < labels.Count ? labels[i] : "Sheet " + (i + 1).ToString(CultureInfo.CurrentCulture));

    private static string Label(IReadOnlyList<string> labels, int sheet) =>
        sheet >= 0 && sheet < labels.Count ? labels[sheet] : "Sheet " + (sheet + 1).ToString(CultureInfo.CurrentCulture);

    /// <summary>The line under the sheet row: which region a region link shows, or that one is still to be chosen.</summary>
    public static string RegionNote(LinkDraft draft, IReadOnlyList<string> labels) =>
        draft.Fit != "region" ? ""
        : draft.Region is { Count: >= 4 } ? "Shows the region chosen on " + Label(labels, draft.Sheet) + "."
        : "Choose Region… to pick the part of the sheet to show.";

    /// <summary>The line beside Choose View…: the view chosen, or how to choose one.</summary>
    public static string ViewNote(LinkDraft draft, IReadOnlyList<string> labels) =>
        draft.View is not null ? "The view chosen on " + Label(labels, draft.Sheet) + "." : LinkText.ViewHint;

    /// <summary>The inspector's title for a link.</summary>
    public static string PanelTitle(JsonObject link) => IsOther(link) ? "Link (from the PDF)" : "Link";

    /// <summary>Where the link goes, in words.</summary>
    public static string TargetOf(JsonObject link)
    {
        var target = link["target"] as JsonObject ?? new JsonObject();
        int page = Int(target, "page");
        return Text(target, "kind") switch
        {
            "url" => Text(target, "href"),
            "file" => Text(target, "file") + (Int(target, "filePage") > 1 ? ", page " + Int(target, "filePage").ToString(CultureInfo.CurrentCulture) : ""),
            "view" => "A view of sheet " + (page + 1).ToString(CultureInfo.CurrentCulture),
            _ => Text(target, "href") is { Length: > 0 } href ? href : "Sheet " + (page + 1).ToString(CultureInfo.CurrentCulture),
        };
    }

    /// <summary>The note under the target: how to follow it, and whether Link Sheet References made it.</summary>
    public static string PanelNote(JsonObject link, string click)
    {
        string follow = IsOther(link) ? "" : click + " the link on the sheet to follow it.";
        return Bool(link, "auto") ? (follow + " " + LinkText.AutoNote).Trim() : follow;
    }

    /// <summary>A link the PDF brought with it that isn't one of ours: it can be removed, not edited or followed here.</summary>
    public static bool IsOther(JsonObject link) => Bool(link, "other");

    /// <summary>Only web and mail addresses are opened through the system.</summary>
    public static bool IsOpenable(string href) =>
        Uri.TryCreate(href.Trim(), UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" or "mailto";

    public static string SetVisibleScript(bool on) => $"window.allelin.links.setVisible({(on ? "true" : "false")}); 0";

    /// <summary>Starts drawing a link over a markup: the page answers with a linkDrawn message.</summary>
    public static string DrawForScript(string markupId) => $"window.allelin.links.drawFor({Js(markupId)}); 0";

    /// <summary>Lets the user pick a region or a view on a sheet: the page answers with a linkTarget message.</summary>
    public static string PickScript(string what, int sheet) =>
        $"window.allelin.links.pick({Js(what)}, {sheet.ToString(CultureInfo.InvariantCulture)}); 0";

    public static string GoToScript(int sheet) => $"window.allelin.goTo({sheet.ToString(CultureInfo.InvariantCulture)}); 0";

    public static string AddScript(JsonObject spec) => $"window.allelin.links.add({spec.ToJsonString()}); 0";

    public static string UpdateScript(string id, JsonObject spec) => $"window.allelin.links.update({Js(id)}, {spec.ToJsonString()}); 0";

    public static string UpdatePatchScript(string id, JsonObject patch) => UpdateScript(id, patch);

    public static string FollowScript(string id) => $"window.allelin.links.follow({Js(id)}); 0";

    /// <summary>Removes the selected link.</summary>
    public static string RemoveScript() => "window.allelin.links.remove(); 0";

    private static string Js(string s) => JsonSerializer.Serialize(s);

    internal static string Text(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    internal static int Int(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue(out double d) && double.IsFinite(d) ? (int)Math.Clamp(d, int.MinValue, int.MaxValue) : 0;

    private static bool Bool(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue(out bool b) && b;
}
