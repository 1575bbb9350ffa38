using System.Text.Json;

namespace Allelin;

/// <summary>What Link Sheet References did: links made, of those how many to other files of the set, and references whose sheet wasn't found.</summary>
internal sealed record AutoLinkResult(int Links, int External, int Unmatched)
{
    /// <summary>Reads the page's <c>{ links, external, unmatched }</c>; missing counts are 0.</summary>
    public static AutoLinkResult Parse(JsonElement value) =>
        new(RfiRules.Int(value, "links"), RfiRules.Int(value, "external"), RfiRules.Int(value, "unmatched"));
}
