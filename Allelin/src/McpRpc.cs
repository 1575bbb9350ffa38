using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// MCP's JSON-RPC 2.0 as the host speaks it: one JSON message a line, read with a length cap, and
/// the answers it writes (results, errors, notifications, the initialize answer, a tool's result).
/// </summary>
internal static class McpRpc
{
    /// <summary>Set when the host starts; the initialize answer names it.</summary>
    public static string AppVersion { get; set; } = "0";

    /// <summary>The protocol revision answered when the client names none.</summary>
    public const string Protocol = "2025-06-18";

    public const int ParseError = -32700, InvalidRequest = -32600, MethodNotFound = -32601;

    /// <summary>A line longer than this (bytes) is dropped whole.</summary>
    public const int MaxLine = 8 * 1024 * 1024;

    public static JsonObject Result(JsonNode? id, JsonNode result) =>
        new() { ["jsonrpc"] = "2.0", ["id"] = id?.DeepClone(), ["result"] = result };

    public static JsonObject Error(JsonNode? id, int code, string message) =>
        new() { ["jsonrpc"] = "2.0", ["id"] = id?.DeepClone(), ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

    public static JsonObject Notification(string method, JsonObject parameters) =>
        new() { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters };

    /// <summary>The answer to initialize: the client's protocol revision when it names one, tools only.</summary>
    public static JsonObject Initialize(JsonObject? parameters, string instructions) => new()
    {
        ["protocolVersion"] = parameters?["protocolVersion"] is JsonValue v && v.TryGetValue(out string? p) ? p : Protocol,
        ["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = true }, ["logging"] = new JsonObject() },
        ["serverInfo"] = new JsonObject { ["name"] = "Allelin PDF", ["version"] = AppVersion },
        ["instructions"] = instructions,
    };

    /// <summary>A tool's answer as text; <paramref name="error"/> marks a tool that could not do it.</summary>
    public static JsonObject ToolText(string text, bool error = false) => new()
    {
        ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
        ["isError"] = error,
    };

    public static byte[] Line(JsonNode message) => Encoding.UTF8.GetBytes(message.ToJsonString() + "\n");

    /// <summary>Reads newline-ended messages from a stream.</summary>
    public sealed class Reader(Stream stream)
    {
        readonly byte[] _buffer = new byte[64 * 1024];
        int _start, _end;

        public async Task<(McpReadKind Kind, string? Line)> ReadAsync(CancellationToken cancel)
        {
            var line = new MemoryStream();
            var tooLong = false;
            while (true)
            {
                if (_start == _end)
                {
                    _start = 0;
                    _end = await stream.ReadAsync(_buffer, cancel);
                    if (_end == 0) return line.Length > 0 && !tooLong ? (McpReadKind.Line, Text(line)) : (McpReadKind.Eof, null);
                }
                var newline = Array.IndexOf(_buffer, (byte)'\n', _start, _end - _start);
                var stop = newline < 0 ? _end : newline;
                if (!tooLong)
                {
                    line.Write(_buffer, _start, stop - _start);
                    if (line.Length > MaxLine) { tooLong = true; line.SetLength(0); }
                }
                _start = newline < 0 ? _end : newline + 1;
                if (newline >= 0) return tooLong ? (McpReadKind.TooLong, null) : (McpReadKind.Line, Text(line));
            }
        }

        static string Text(MemoryStream line) => Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length).TrimEnd('\r');
    }

    /// <summary>The message a line holds, or null when it is not a JSON object.</summary>
    public static JsonObject? Parse(string line)
    {
        try { return JsonNode.Parse(line) as JsonObject; }
        catch (JsonException) { return null; }
    }
}
