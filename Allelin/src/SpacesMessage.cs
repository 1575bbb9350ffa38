using System.Text.Json;

namespace Allelin;

/// <summary>The page's list of the current sheet's spaces (<c>{"type":"spaces","spaces":[{id,name,colour}]}</c>).</summary>
internal sealed record SpacesMessage(IReadOnlyList<SpaceInfo> Spaces)
{
    /// <summary>The spaces the message lists; one without an id is skipped, and none at all is an empty list.</summary>
    public static SpacesMessage Parse(JsonElement m)
    {
        var spaces = new List<SpaceInfo>();
        if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("spaces", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var s in list.EnumerateArray())
                if (s.ValueKind == JsonValueKind.Object && PageMessage.Str(s, "id") is { Length: > 0 } id)
                    spaces.Add(new SpaceInfo(id, PageMessage.Str(s, "name"), PageMessage.Str(s, "colour")));
        return new SpacesMessage(spaces);
    }
}
