using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The arguments of the page's form calls.</summary>
internal static class FormScripts
{
    public static JsonObject NoArgs() => new();

    public static JsonObject ExportArgs(FormFiles.Format format) => new() { ["format"] = format.Key };

    public static JsonObject ImportArgs(string text) => new() { ["text"] = text };
}
