using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>What goes into a client copy (Send to Client): the markups as markups or flattened into the
/// pages, what the client sees of each, and the statuses, layers and subjects left out. Remembered in the
/// settings; <paramref name="LayersRemembered"/> is false until a choice of layers has been made, so the
/// first time the hidden layers are the ones left out.</summary>
internal sealed record ClientCopyOptions(
    bool Flatten = false,
    bool Comments = true,
    bool Status = true,
    bool Authors = true,
    bool Dates = true,
    IReadOnlyList<string>? ExcludeStatuses = null,
    IReadOnlyList<string>? ExcludeLayers = null,
    IReadOnlyList<string>? ExcludeSubjects = null,
    bool LayersRemembered = false)
{
    public IReadOnlyList<string> ExcludeStatuses { get; init; } = ExcludeStatuses ?? [];
    public IReadOnlyList<string> ExcludeLayers { get; init; } = ExcludeLayers ?? [];
    public IReadOnlyList<string> ExcludeSubjects { get; init; } = ExcludeSubjects ?? [];

    /// <summary>The entry of <see cref="ClientCopyText.MarkupChoices"/> this stands for.</summary>
    public int MarkupsIndex => Flatten ? 1 : 0;

    /// <summary>The options as window.allelin.clientCopy.export reads them.</summary>
    public JsonObject ToJson() => new()
    {
        ["flatten"] = Flatten,
        ["comments"] = Comments,
        ["status"] = Status,
        ["authors"] = Authors,
        ["dates"] = Dates,
        ["excludeStatuses"] = new JsonArray([.. ExcludeStatuses.Select(s => (JsonNode)s)]),
        ["excludeLayers"] = new JsonArray([.. ExcludeLayers.Select(s => (JsonNode)s)]),
        ["excludeSubjects"] = new JsonArray([.. ExcludeSubjects.Select(s => (JsonNode)s)]),
    };
}
