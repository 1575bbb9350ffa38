using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>What a profile carries of the user's setup: one stored value per <see cref="ProfileGroup"/>
/// (tool sets, stamps, columns…), as a profile store loads and saves it.</summary>
internal sealed record ProfileSetup(IReadOnlyDictionary<ProfileGroup, JsonNode?> Groups);
