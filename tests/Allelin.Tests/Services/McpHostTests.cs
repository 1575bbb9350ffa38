/*
 * Exercises the MCP host with in-memory fakes for the settings, the shell and a document window.
 * One test runs end to end over a Unix domain socket; the others call HandleAsync with a Session
 * directly. Requests are JSON-RPC objects, one per line. The tests check the initialize handshake
 * and first-use notice, the read-mode tool list, refusals when unlicensed or switched off, the
 * line reader's length limit, and the approval step that must come before add_markups reaches a
 * page.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Allelin;
using Xunit;

namespace Allelin.Tests.Services;

// The AI assistants' host: an assistant connects to its socket and speaks MCP, a JSON line each way.
public class McpHostTests
{
    /// <summary>
    /// Defaults to read mode, licensed, with no folders. NoticeShown is settable so the host can
    /// record that the first-use notice was shown.
    /// </summary>
    sealed class Settings : IMcpSettings
    {
        public string Mode { get; set; } = "read";
        public bool Pictures => false;
        public IReadOnlyList<string> Folders { get; set; } = [];
        public bool Licensed { get; set; } = true;
        public bool NoticeShown { get; set; }
        public string AuthorName => "Ada";
        public bool ChangesToDraft => false;
        public JsonObject ToolStyles() => new();
        public JsonArray ToolPresets() => new();
    }

    /// <summary>
    /// ShowApproval records the request and calls the answer callback with the preset Answer before
    /// it returns, so HandleAsync gets the decision with no UI. CreateHiddenPage throws, so any
    /// path that reaches it fails the test.
    /// </summary>
    sealed class Shell : IMcpShell
    {
        public List<IMcpWindow> Open { get; } = [];
        public (bool Allow, bool Draft) Answer { get; init; }
        public McpApprovalRequest? Asked { get; private set; }
        public IReadOnlyList<IMcpWindow> Windows => Open;
        public IMcpHiddenPage CreateHiddenPage() => throw new InvalidOperationException();
        public IMcpApproval ShowApproval(McpApprovalRequest request, Action<bool, bool> answer)
        {
            Asked = request;
            answer(Answer.Allow, Answer.Draft);
            return null!;
        }
    }

    /// <summary>
    /// Every page call is recorded and succeeds with a JSON true result, so the length of Calls
    /// shows whether markups reached the page.
    /// </summary>
    sealed class Window(string path) : IMcpWindow
    {
        public List<(string Body, JsonObject Args)> Calls { get; } = [];
        public string FilePath => path;
        public string SetFolder => "";
        public int Sheets => 3;
        public int Markups => 0;
        public bool IsReady => true;
        public Task<bool> WhenReadyAsync() => Task.FromResult(true);
        public string RegisterFile(string file) => "allelin-doc://1";
        public string RegisterExport(string file) => "";
        public void UnregisterExport(string url) { }
        public void SetWritable(bool on) { }
        public Task<PageCallResult> CallAsync(string body, JsonObject args, TimeSpan timeout)
        {
            Calls.Add((body, args));
            return Task.FromResult(new PageCallResult(true, JsonDocument.Parse("true").RootElement, ""));
        }
    }

    [Fact]
    public async Task An_assistant_connects_lists_the_documents_and_the_request_is_logged()
    {
        // An eight-character random suffix gives each run its own folder. McpPaths derives the
        // socket path from this folder, and a plans subfolder holds one file with a PDF header.
        var folder = Path.Combine(Path.GetTempPath(), "mcp-" + Guid.NewGuid().ToString("N")[..8]);
        var pdfs = Directory.CreateDirectory(Path.Combine(folder, "plans")).FullName;
        File.WriteAllText(Path.Combine(pdfs, "A-101.pdf"), "%PDF-1.7");
        var settings = new Settings { Folders = [pdfs] };
        var paths = new McpPaths(folder);
        string? noticeFor = null;
        // ShowNotice captures the client name and returns true, which is expected to set
        // NoticeShown.
        using var host = new McpHost(settings, new Shell(), paths, null) { ShowNotice = c => { noticeFor = c; return true; } };
        try
        {
            // Start reports a failure through why, which becomes the assertion message.
            Assert.True(host.Start(out var why), why);
            using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(paths.Socket));
            using var stream = new NetworkStream(socket);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            // Writes one request line and reads exactly one line back, so each request here must
            // produce a single reply line.
            async Task<JsonNode> Ask(string line)
            {
                await stream.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"));
                return JsonNode.Parse((await reader.ReadLineAsync())!)!;
            }

            // The clientInfo name from initialize drives the notice, the band text and the client
            // recorded in the activity log.
            var init = await Ask("""{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","clientInfo":{"name":"Claude"}}}""");
            Assert.Equal("Allelin PDF", init["result"]!["serverInfo"]!["name"]!.GetValue<string>());
            Assert.Equal("Claude", noticeFor);
            Assert.True(settings.NoticeShown);
            Assert.Equal("AI: Claude", host.BandText);

            var tools = await Ask("""{"jsonrpc":"2.0","id":2,"method":"tools/list"}""");
            var names = tools["result"]!["tools"]!.AsArray().Select(t => t!["name"]!.GetValue<string>()).ToList();
            // In read mode only the two read tools are listed, in this order.
            Assert.Equal(["list_documents", "read_markups"], names);   // read only: no add_markups

            var list = await Ask("""{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"list_documents","arguments":{}}}""");
            var text = list["result"]!["content"]![0]!["text"]!.GetValue<string>();
            Assert.Contains("A-101.pdf", text);

            // Only the tools/call is logged, as a single successful entry; initialize and
            // tools/list add nothing.
            var entry = Assert.Single(host.Activity.Read(10));
            Assert.Equal(("Claude", "list_documents", true), (entry.Client, entry.Tool, entry.Ok));
        }
        finally
        {
            host.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// An unlicensed seat in write mode and the off mode both refuse every method, initialize
    /// included. Each refusal has no result and an error message that names the cause.
    /// </summary>
    [Theory]
    [InlineData(false, "write", "licence")]
    [InlineData(true, "off", "off")]
    public async Task Without_a_licence_or_with_assistants_off_every_request_is_refused(bool licensed, string mode, string says)
    {
        var settings = new Settings { Licensed = licensed, Mode = mode };
        using var host = new McpHost(settings, new Shell(), new McpPaths(Path.GetTempPath()), null);
        // Stream.Null serves as the session stream, since the answers are taken from HandleAsync's
        // return value.
        var session = new McpHost.Session(Stream.Null, "1");
        foreach (var method in new[] { "initialize", "tools/list", "tools/call" })
        {
            var answer = await host.HandleAsync(session, new JsonObject { ["jsonrpc"] = "2.0", ["id"] = 7, ["method"] = method });
            Assert.Null(answer!["result"]);
            Assert.Contains(says, answer["error"]!["message"]!.GetValue<string>());
        }
    }

    [Fact]
    public async Task A_line_too_long_is_dropped_and_the_next_one_is_read()
    {
        // A line longer than MaxLine is reported once as TooLong and skipped up to its newline.
        // The next line is then read whole, and the end of input gives Eof.
        var data = new string('x', McpRpc.MaxLine + 10) + "\n{\"id\":1}\n";
        var reader = new McpRpc.Reader(new MemoryStream(Encoding.UTF8.GetBytes(data)));
        Assert.Equal(McpReadKind.TooLong, (await reader.ReadAsync(default)).Kind);
        Assert.Equal((McpReadKind.Line, "{\"id\":1}"), await reader.ReadAsync(default));
        Assert.Equal(McpReadKind.Eof, (await reader.ReadAsync(default)).Kind);
    }

    /// <summary>
    /// Allowing adds one markup and reports it, as drafts when draft is chosen. Refusing gives an
    /// isError result and makes no page call. In every case the approval request shows the client,
    /// the file name, the sheet as Sheet 2 and the change as type: text.
    /// </summary>
    [Theory]
    [InlineData(true, false, false, "Added 1 markups.")]
    [InlineData(true, true, false, "Added 1 markups as drafts.")]
    [InlineData(false, false, true, "didn't allow")]
    public async Task Proposed_markups_reach_the_page_only_once_the_person_allows_them(bool allow, bool draft, bool refused, string says)
    {
        var window = new Window("/plans/A-101.pdf");
        var shell = new Shell { Answer = (allow, draft) };
        shell.Open.Add(window);
        using var host = new McpHost(new Settings { Mode = "write" }, shell, new McpPaths(Path.Combine(Path.GetTempPath(), "mcp-" + Guid.NewGuid().ToString("N")[..8])), null);
        // Client is set directly here rather than through an initialize request.
        var session = new McpHost.Session(Stream.Null, "1") { Client = "Claude" };
        var call = JsonNode.Parse("""
            {"jsonrpc":"2.0","id":4,"method":"tools/call","params":{"name":"add_markups","arguments":{
              "document":"/plans/A-101.pdf","markups":[{"sheet":2,"type":"text","text":"Check the beam"}]}}}
            """)!.AsObject();

        var result = (await host.HandleAsync(session, call))!["result"]!;

        Assert.Equal(refused, result["isError"]!.GetValue<bool>());
        Assert.Contains(says, result["content"]![0]!["text"]!.GetValue<string>());
        Assert.Equal(("Claude", "A-101.pdf", "Sheet 2", "text: Check the beam"),
            (shell.Asked!.Client, shell.Asked.Document, shell.Asked.Changes[0].Sheet, shell.Asked.Changes[0].Text));
        Assert.Equal(refused ? 0 : 1, window.Calls.Count);
        // The person's draft choice is passed to the page as the draft argument.
        if (!refused) Assert.Equal(draft, window.Calls[0].Args["draft"]!.GetValue<bool>());
    }
}
