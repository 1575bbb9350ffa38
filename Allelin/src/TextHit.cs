using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>One search hit: in which file (<see cref="Key"/>, its path) and on which page, the line it was
/// found in with where the match starts and how long it is, a longer snippet around it, and what it is
/// ("text", "markup" — with the markup's id, author and subject — or "visual" for a symbol search).</summary>
internal sealed record TextHit(
    string Key,
    int Page,
    string Sheet,
    string Text,
    int Start,
    int Length,
    string Snippet,
    string Kind,
    string MarkupId = "",
    string Author = "",
    string Subject = "",
    JsonObject? Raw = null)
{
    public bool IsMarkup => Kind == "markup";

    public bool IsVisual => Kind == "visual";

    /// <summary>The hit as the page's goToHit takes it: as the page sent it, or rebuilt from the fields.</summary>
    public JsonObject ToJson() => Raw?.DeepClone() as JsonObject ?? new JsonObject
    {
        ["key"] = Key,
        ["page"] = Page,
        ["sheet"] = Sheet,
        ["text"] = Text,
        ["start"] = Start,
        ["length"] = Length,
        ["snippet"] = Snippet,
        ["kind"] = Kind,
        ["markupId"] = MarkupId,
    };
}
