using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Which markups the Markups List (of a file or of a set) lists: every markup of a kind the tools make, not the page's own bookkeeping.</summary>
internal static class SetListing
{
    public static bool Listed(JsonObject markup) =>
        Markup.Type(markup) is { Length: > 0 } type && type != "usage"
        && !(markup["unlisted"] is JsonValue v && v.TryGetValue(out bool unlisted) && unlisted);
}
