using System.Text.Json;

namespace Allelin;

/// A search progress counter: how many files this pass has visited out of
/// how many are in scope.
internal sealed record SearchProgressMessage(
    string Query, int Done, int Total, string File, string Key,
    bool Finished, bool Cancelled, int Ms)
{
    /// <summary>
    /// Negative counts and times are clamped to zero, so a bad message shows 0 rather than a
    /// negative figure.
    /// </summary>
    public static SearchProgressMessage Parse(JsonElement m)
        => new(PageMessage.Str(m, "query"),
            Math.Max(0, PageMessage.Int(m, "done")),
            Math.Max(0, PageMessage.Int(m, "total")),
            PageMessage.Str(m, "file"),
            PageMessage.Str(m, "key"),
            PageMessage.Bool(m, "finished"),
            PageMessage.Bool(m, "cancelled"),
            Math.Max(0, PageMessage.Int(m, "ms")));
}
