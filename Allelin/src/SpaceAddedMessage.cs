using System.Text.Json;

namespace Allelin;

/// <summary>A space just drawn, with the name the page gave it (<c>{"type":"spaceAdded","id","name"}</c>).</summary>
internal sealed record SpaceAddedMessage(string Id, string Name)
{
    /// <summary>Null without an id.</summary>
    public static SpaceAddedMessage? Parse(JsonElement m) =>
        m.ValueKind == JsonValueKind.Object && PageMessage.Str(m, "id") is { Length: > 0 } id
            ? new SpaceAddedMessage(id, PageMessage.Str(m, "name"))
            : null;
}
