using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>What the page's matchSheets(url) takes: the newer issue's address.</summary>
internal static class SlipScripts
{
    public static JsonObject Args(string url) => new() { ["url"] = url };
}
