using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The page's message once a crop box is drawn: the sheet (-1 for the open one) and
/// the rectangle as the page drew it.</summary>
internal sealed record CropDrawn(int Page, JsonObject Rect)
{
    /// <summary>Reads {page, rect}; null without a rectangle.</summary>
    public static CropDrawn? Parse(JsonElement message)
    {
        var node = PageTools.Node(message);
        return node?["rect"] is JsonObject rect
            ? new CropDrawn(PageTools.Int(node["page"], -1), (JsonObject)rect.DeepClone())
            : null;
    }
}
