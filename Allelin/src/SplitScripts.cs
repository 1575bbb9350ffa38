using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The scripts and call arguments of Split View's page protocol (<c>window.allelin.viewsync</c>).</summary>
internal static class SplitScripts
{
    public static JsonObject OpenArgs(string url, string name) => new() { ["url"] = url, ["name"] = name };

    public static JsonObject SeedArgs(string? data) => new() { ["data"] = data };

    /// <summary>The primary's edit origin and sequence the seed already holds, when it says:
    /// <c>{"from": n, "seq": m, …}</c>.</summary>
    public static (int, long)? SeedCoverage(string? data)
    {
        try
        {
            return JsonNode.Parse(data ?? "") is JsonObject o && o["from"] is JsonValue f && f.TryGetValue<int>(out var from)
                && o["seq"] is JsonValue s && s.TryGetValue<long>(out var seq) ? (from, seq) : null;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    public static string GoTo(int page) => $"window.allelin.goTo({page.ToString(CultureInfo.InvariantCulture)}); 0";

    /// <summary>Pane 2's role: a mirror of this document, or another file shown read-only.</summary>
    public static string SecondRole(bool otherFile, bool pro) =>
        $"window.allelin.viewsync.setRole({{ \"pane\": 2, \"role\": \"second\", \"mirror\": {Js.Arg(!otherFile)} }}); "
        + SecondReadOnly(otherFile || !pro);

    public static string SecondReadOnly(bool readOnly) => $"window.allelin.setReadOnly({Js.Arg(readOnly)}); 0";

    /// <summary>Pane 2's settings once its page is ready, then its role.</summary>
    public static string SecondReady(bool readOnly, bool pro, string author, bool snap, object? snapSources,
        bool invert, string scale, double volumeDepth, string volumeDepthUnit, bool collaborators, string standards) =>
        $"window.allelin.setAuthor({Js.Arg(author)}); "
        + $"window.allelin.setSnap({Js.Arg(snap)}, {Js.Arg(snapSources)}); "
        + $"window.allelin.setInvert({Js.Arg(invert)}); "
        + $"window.allelin.setDefaultScale({scale}); "
        + $"window.allelin.setVolumeDepth({Js.Arg(volumeDepth)}, {Js.Arg(volumeDepthUnit)}); "
        + $"window.allelin.setPresenceVisible({Js.Arg(collaborators)}); "
        + standards + "; "
        + SecondRole(readOnly, pro);

    /// <summary>An edit relayed from the other pane.</summary>
    public static string Receive(string ops, int from, long seq, string? meta, long? layout) =>
        $"window.allelin.viewsync.receive({ops}, {from.ToString(CultureInfo.InvariantCulture)}, {seq.ToString(CultureInfo.InvariantCulture)}, {meta ?? "null"}, {Js.Arg(layout)}); 0";

    /// <summary>The view a page reported (its <c>view</c>, or the message itself) as JSON.</summary>
    public static string ViewOf(JsonObject message) => (message["view"] ?? message).ToJsonString();

    /// <summary>The other pane follows a view, keeping its offset (taken the other way when the
    /// second pane leads).</summary>
    public static string Follow(string viewJson, double offsetX, double offsetY, bool fromSecond)
    {
        var sign = fromSecond ? -1 : 1;
        return $"window.allelin.viewsync.follow({viewJson}, {{ \"dx\": {Js.Arg(sign * offsetX)}, \"dy\": {Js.Arg(sign * offsetY)} }}); 0";
    }

    public static string SetViewSync(bool sync, bool sheets) =>
        $"window.allelin.setViewSync({{ \"on\": {Js.Arg(sync)}, \"sheets\": {Js.Arg(sheets)} }}); 0";

    /// <summary>The tool, put down in the pane that took the focus.</summary>
    public static string TakeTool(string tool) => $"window.allelin.setTool({Js.Arg(tool)}); 0";
}
