using System.Text.Json;

namespace Allelin;

/// <summary>The page's message when photos are dropped on a markup: the token it holds them
/// under until they are taken at a size or released.</summary>
internal sealed record PhotosDropped(string Token)
{
    public static PhotosDropped Parse(JsonElement m) => new(
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty("token", out var t) && t.ValueKind == JsonValueKind.String
            ? t.GetString() ?? "" : "");
}
