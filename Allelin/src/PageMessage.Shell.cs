using System.Text.Json;

namespace Allelin;

/// <summary>The messages the window's frame takes from the page (the dispatcher's own): the sheet
/// shown, the markups changed, the selection, a right-click, a link, the layers, a failed save or
/// open, a typed length, selected text and the overview map's rect.</summary>
internal static partial class PageMessage
{
    /// <summary>The ids of a selection message.</summary>
    internal sealed record SelectionIds(IReadOnlyList<string> Ids);

    /// <summary><c>{ index, count, label }</c>.</summary>
    public static PageShown Page(JsonElement m) => new(Int(m, "index"), Int(m, "count"), Str(m, "label"));

    /// <summary><c>{ reason, dirty, delta? }</c>; the delta is kept as its JSON text ("" without one).</summary>
    public static MarkupsChanged Markups(JsonElement m) =>
        new(Str(m, "reason"), Bool(m, "dirty"),
            m.ValueKind == JsonValueKind.Object && m.TryGetProperty("delta", out var d) && d.ValueKind is JsonValueKind.Object or JsonValueKind.Array
                ? d.GetRawText() : "");

    /// <summary><c>{ ids: [...] }</c>; ids that aren't strings are skipped.</summary>
    public static SelectionIds Selection(JsonElement m) => new(Strings(m, "ids"));

    /// <summary><c>{ x, y, ids, text?, callout?, count?, label? }</c>.</summary>
    public static ContextRequest Context(JsonElement m) =>
        new(Num(m, "x"), Num(m, "y"), Strings(m, "ids"), Str(m, "text"),
            CalloutLeaders.Parse(m),
            m.ValueKind == JsonValueKind.Object && m.TryGetProperty("count", out var c) && Str(c, "id") is { Length: > 0 } id
                ? new CountContext(id, Bool(c, "locked")) : null,
            MeasureLabels.ParseContext(m));

    public static CalibrateRequest Calibrate(JsonElement m) => CalibrateRequest.Parse(m);

    public static SaveFailure SaveFailed(JsonElement m) => new(Int(m, "status"), Str(m, "message"));

    /// <summary>Why the document could not be opened.</summary>
    public static string OpenFailed(JsonElement m) => Str(m, "message");

    /// <summary><c>{ href, page?, file?, filePage? }</c>.</summary>
    public static LinkTarget Link(JsonElement m) =>
        new(Str(m, "href"), Has(m, "page") ? Int(m, "page") : null, Str(m, "file"), Int(m, "filePage"));

    /// <summary><c>{ layers: [{ id, name, visible, kind, depth, count, locked, current, trace, folder, hiddenBy, shown }] }</c>.</summary>
    public static IReadOnlyList<LayerInfo> Layers(JsonElement m)
    {
        var layers = new List<LayerInfo>();
        if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("layers", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var l in list.EnumerateArray())
                if (l.ValueKind == JsonValueKind.Object && Str(l, "id") is { Length: > 0 } id)
                    layers.Add(new LayerInfo(id, Str(l, "name"), !Has(l, "visible") || Bool(l, "visible"), Str(l, "kind"), Int(l, "depth"),
                        Int(l, "count"), Bool(l, "locked"), Bool(l, "current"), Bool(l, "trace"),
                        Str(l, "folder") is { Length: > 0 } f ? f : null, Str(l, "hiddenBy") is { Length: > 0 } h ? h : null,
                        !Has(l, "shown") || Bool(l, "shown")));
        return layers;
    }

    /// <summary><c>{ ok?, text, metres? }</c>: a missing ok is no verdict yet.</summary>
    public static TypedLengthMessage TypedLength(JsonElement m) =>
        new(m.ValueKind == JsonValueKind.Object && m.TryGetProperty("ok", out var ok) && ok.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? ok.ValueKind == JsonValueKind.True : null,
            Str(m, "text"), Has(m, "metres") ? Num(m, "metres") : null);

    public static string TextSelection(JsonElement m) => Str(m, "text");

    /// <summary><c>{ id, active, typing }</c>: what the page is making, and whether keys go into it.</summary>
    public static EditingMessage Editing(JsonElement m) => new(Str(m, "id"), Bool(m, "active"), Bool(m, "typing"));

    /// <summary><c>{ page, rect: [x, y, w, h] }</c>; what isn't a number is left out, so Valid says.</summary>
    public static ViewportRequest Viewport(JsonElement m)
    {
        var rect = new List<double>();
        if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("rect", out var r) && r.ValueKind == JsonValueKind.Array)
            foreach (var v in r.EnumerateArray())
                if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) && double.IsFinite(d)) rect.Add(d);
        return new ViewportRequest(Has(m, "page") ? Int(m, "page") : -1, rect);
    }

    private static bool Has(JsonElement m, string key) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty(key, out var v) && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined);

    private static IReadOnlyList<string> Strings(JsonElement m, string key) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty(key, out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()!).ToList()
            : [];
}
