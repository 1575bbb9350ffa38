using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The model's travel between the page and the shell: whether the page took the offer of pushed
/// deltas (and chunked loading), and the read a refresh sends.
/// </summary>
internal static class ModelPush
{
    /// <summary>The page's answer to <c>setShellCapabilities</c> agrees to push model deltas.</summary>
    public static bool Took(string? answer) => Flag(answer, "modelDeltas");

    /// <summary>The page's answer agrees to load a large document in chunks.</summary>
    public static bool TookChunks(string? answer) => Flag(answer, "chunkedLoad");

    static bool Flag(string? answer, string key)
    {
        if (string.IsNullOrWhiteSpace(answer)) return false;
        try { return JsonNode.Parse(answer)?[key] is JsonValue v && v.TryGetValue(out bool on) && on; }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { return false; }
    }

    /// <summary>
    /// The model read (after <c>window.allelin.</c>): the whole model when asked for it or when the
    /// page has no delta read; else the delta since the known revision, or everything since -1 in
    /// delta form for a page taking pushes.
    /// </summary>
    public static string ReadCall(long? rev, bool whole, bool hasDelta, bool pushed) =>
        !hasDelta || whole ? "getModel()"
        : rev.HasValue ? "getModelDelta(" + rev.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")"
        : pushed ? "getModelDelta(-1)" : "getModel()";
}
