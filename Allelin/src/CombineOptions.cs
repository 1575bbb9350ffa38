using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Combine Files' choices: keep each file's bookmarks, flatten the markups, take the
/// page labels from the files, open the result.</summary>
internal sealed record CombineOptions(bool Bookmarks = true, bool Flatten = false, bool LabelsFromFiles = true, bool OpenAfter = true)
{
    /// <summary>What the page's combine takes, with the address the result is written to.</summary>
    public JsonObject ForPage(string targetUrl) => new()
    {
        ["target"] = targetUrl,
        ["bookmarks"] = Bookmarks,
        ["flatten"] = Flatten,
        ["labelsFromFiles"] = LabelsFromFiles,
    };
}
