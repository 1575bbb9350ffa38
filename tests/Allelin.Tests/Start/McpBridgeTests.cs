using System.Text.Json.Nodes;
using Xunit;

namespace Allelin.Tests.Start;

/// <summary>
/// The assistants' bridge as an assistant starts it (<c>--mcp</c>), beside the program started in
/// the background (<c>--mcp-background</c>) with a fresh profile whose settings let assistants read
/// a folder: the host answers over the bridge's socket, and reads a drawing of that folder through
/// its hidden page.
/// </summary>
// Its background launch opens the hidden page's window on the display ProgramStartTests checks for
// windows: the two classes run one after the other.
[Collection(nameof(ProgramStartTests))]
public class McpBridgeTests
{
    [Fact]
    public async Task TheBridgeListsTheToolsAndReadsADrawingThroughTheHiddenPage()
    {
        var home = Directory.CreateTempSubdirectory("allelin-mcp-home-").FullName;
        var drawing = ProgramStartTests.Drawing(2);
        var config = Directory.CreateDirectory(Path.Combine(home, ".config", "allelin")).FullName;
        File.WriteAllText(Path.Combine(config, "settings.json"), new JsonObject
        {
            ["aiAssistants"] = "read", ["aiAssistantsFolders"] = new JsonArray(Path.GetDirectoryName(drawing)),
        }.ToJsonString());
        try
        {
            using var app = new ProgramStartTests.Run(home, ["--mcp-background"]);
            await app.WaitForAsync(() => File.Exists(Path.Combine(config, "mcp", "mcp.sock")));
            using var bridge = new ProgramStartTests.Run(home, ["--mcp"]);
            bridge.Input("""{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"test","version":"1"}}}""");
            bridge.Input("""{"jsonrpc":"2.0","id":2,"method":"tools/list"}""");
            bridge.Input(new JsonObject
            {
                ["jsonrpc"] = "2.0", ["id"] = 3, ["method"] = "tools/call",
                ["params"] = new JsonObject { ["name"] = "read_markups", ["arguments"] = new JsonObject { ["document"] = drawing } },
            }.ToJsonString());
            await bridge.WaitForAsync(() => Answer(bridge, 3) != null);

            var tools = Answer(bridge, 2)!["result"]!["tools"]!.AsArray().Select(t => t!["name"]!.GetValue<string>());
            Assert.Equal(["list_documents", "read_markups"], tools);
            var read = Answer(bridge, 3)!["result"]!;
            Assert.False(read["isError"]!.GetValue<bool>(), read.ToJsonString());
            var sheets = JsonNode.Parse(read["content"]![0]!["text"]!.GetValue<string>())!["sheets"]!.AsArray();
            Assert.Equal([(1, 1224.0, 792.0), (2, 1224.0, 792.0)],
                sheets.Select(s => (s!["sheet"]!.GetValue<int>(), s["width"]!.GetValue<double>(), s["height"]!.GetValue<double>())));
        }
        finally
        {
            Directory.Delete(home, true);
            Directory.Delete(Path.GetDirectoryName(drawing)!, true);
        }
    }

    /// <summary>The bridge's answer to request <paramref name="id"/>, once it has come.</summary>
    private static JsonNode? Answer(ProgramStartTests.Run bridge, int id) =>
        bridge.Out.Split('\n').Where(l => l.StartsWith('{')).Select(l => JsonNode.Parse(l)!)
            .FirstOrDefault(a => a["id"] is JsonValue v && v.GetValue<int>() == id);
}
