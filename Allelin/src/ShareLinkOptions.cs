using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The Share Link dialog's choices, as the page's exporter options object
/// (<c>docs/markups/links.md</c>).
/// </summary>
internal sealed record ShareLinkOptions(bool Sheet, bool Comments, bool RequireEmail, int ExpiryIndex)
{
    /// <summary>Exactly what the page ticks, nothing added silently.</summary>
    public JsonObject ToJson() => new()
    {
        ["scope"] = Sheet ? "sheet" : "document",
        ["comments"] = Comments,
        ["requireEmail"] = RequireEmail,
        ["expires"] = ShareLinkWords.ExpiryDays[Math.Clamp(ExpiryIndex, 0, ShareLinkWords.ExpiryDays.Count - 1)]
    };
}
