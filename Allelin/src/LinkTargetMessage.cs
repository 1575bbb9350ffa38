using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The <c>linkTarget</c> message: the answer to a pick. <see cref="What"/> is "region" or "view";
/// the sheet it was picked on; the region's rectangle; the view as the page describes it. A pick
/// given up (Escape) comes back with nothing picked.
/// </summary>
internal sealed record LinkTargetMessage(string What, int Page, IReadOnlyList<double> Rect, JsonObject? View)
{
    public bool Picked => What == "region" ? Rect.Count >= 4 : What == "view" && View is not null;

    public static LinkTargetMessage Parse(JsonElement m)
    {
        JsonObject? view = m.ValueKind == JsonValueKind.Object && m.TryGetProperty("view", out var v) && v.ValueKind == JsonValueKind.Object
            ? JsonNode.Parse(v.GetRawText()) as JsonObject : null;
        return new(PageMessage.Str(m, "what"), System.Math.Max(0, PageMessage.Int(m, "page")), Links.Numbers(m, "rect"), view);
    }
}
