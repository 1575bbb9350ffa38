using System.Text.Json;

namespace Allelin;

/// <summary>
/// The <c>linkDrawn</c> message: a rectangle has been drawn on the sheet and its
/// destination is to be asked for. <see cref="Page"/> is the page it was drawn on;
/// <see cref="MarkupId"/> is the markup drawn over, when one was named.
/// </summary>
internal sealed record LinkDrawnMessage(
    int Page,
    IReadOnlyList<double> Rect,
    string? MarkupId)
{
    public static LinkDrawnMessage? Parse(JsonElement m)
    {
        IReadOnlyList<double> rect = Links.Numbers(m, "rect");

        // Fewer than four numbers means no rectangle, so the message is dropped. Any extra numbers
        // are kept.
        if (rect.Count < 4)
        {
            return null;
        }

        string markup = PageMessage.Str(m, "markup");

        // A negative page is clamped to 0. An empty markup value is stored as null.
        return new LinkDrawnMessage(
            Math.Max(0, PageMessage.Int(m, "page")),
            rect,
            markup.Length > 0 ? markup : null);
    }
}
