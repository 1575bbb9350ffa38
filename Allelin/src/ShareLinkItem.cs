using System.Text.Json;

namespace Allelin;

/// <summary>
/// One row of the links table (<c>docs/markups/links.md</c>).
/// </summary>
internal sealed record ShareLinkItem(string Id, string Url, string State, string Title, string Summary, string Receipt)
{
    /// <summary>A live link can be copied and turned off; every other state can only be seen.</summary>
    public bool Live => State == "live";

    /// <summary>
    /// ParseList hands only object elements to this, so a non-object entry in the links array is
    /// dropped rather than becoming an empty row.
    /// </summary>
    public static ShareLinkItem Parse(JsonElement e) => new(
        PageMessage.Str(e, "id"),
        PageMessage.Str(e, "url"),
        PageMessage.Str(e, "state"),
        PageMessage.Str(e, "title"),
        PageMessage.Str(e, "summary"),
        PageMessage.Str(e, "receipt"));

    /// <summary>The list reply, oldest-first as the page orders it; anything malformed reads as none.</summary>
    public static IReadOnlyList<ShareLinkItem> ParseList(JsonElement e) =>
        e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("links", out var links) || links.ValueKind != JsonValueKind.Array
            ? []
            : links.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object).Select(Parse).ToList();
}
