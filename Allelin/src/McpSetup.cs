using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The lines that connect an assistant to Allelin PDF: each starts this executable with
/// <c>--mcp</c> (<see cref="McpBridge"/>), which speaks MCP on its standard streams.
/// </summary>
internal static class McpSetup
{
    public const string ServerName = "allelin";

    /// <summary>One assistant's setup: its name, where the lines go, and the lines.</summary>
    internal sealed record McpSnippet(string Title, string Hint, string Text);

    /// <param name="tryIt">Adds first a command that sends one request and prints the answer.</param>
    public static IReadOnlyList<McpSnippet> Snippets(string executable, bool tryIt)
    {
        var list = new List<McpSnippet>();
        if (tryIt)
            list.Add(new("Try it", "in a terminal",
                "printf '%s\\n' '{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"clientInfo\":{\"name\":\"terminal\"}}}' | "
                + Quote(executable) + " " + McpBridge.Flag));
        list.Add(new("Claude Code", "in a terminal",
            $"claude mcp add {ServerName} -- {Quote(executable)} {McpBridge.Flag}"));
        list.Add(new("Claude Desktop", "claude_desktop_config.json",
            Config("mcpServers", executable, typed: false)));
        list.Add(new("VS Code", ".vscode/mcp.json",
            Config("servers", executable, typed: true)));
        return list;
    }

    static string Config(string key, string executable, bool typed)
    {
        var server = new JsonObject();
        if (typed) server["type"] = "stdio";
        server["command"] = executable;
        server["args"] = new JsonArray(McpBridge.Flag);
        return new JsonObject { [key] = new JsonObject { [ServerName] = server } }
            .ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    static string Quote(string path) =>
        path.All(c => char.IsLetterOrDigit(c) || "/._-+".Contains(c)) ? path : "'" + path.Replace("'", "'\\''") + "'";
}
