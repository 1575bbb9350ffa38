using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The arguments Rasterize Sheets hands the page's calls.</summary>
internal static class RasterizePage
{
    public static readonly TimeSpan PlanTimeout = TimeSpan.FromSeconds(20);

    public static JsonObject Options(JsonObject o) => new() { ["o"] = o };

    public static JsonObject WriteArgs(string url) => new() { ["url"] = url };
}
