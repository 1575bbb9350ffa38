namespace Allelin;

/// <summary>
/// Where the AI assistants wing keeps its files: the local socket the host listens on and the
/// bridge connects to, and the activity file. <c>ALLELIN_MCP_DIR</c> chooses another folder (tests,
/// probes), otherwise it is <c>mcp</c> in the user's Allelin folder.
/// </summary>
internal sealed record McpPaths(string Folder)
{
    public string Socket => Path.Combine(Folder, "mcp.sock");

    /// <summary>One JSON line per request (see <see cref="McpActivityLog"/>).</summary>
    public string ActivityFile => Path.Combine(Folder, "activity.jsonl");

    public static McpPaths ForCurrentUser() => new(
        Environment.GetEnvironmentVariable("ALLELIN_MCP_DIR") is { Length: > 0 } dir ? dir
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            OperatingSystem.IsWindows() ? AppSettings.DataFolderName : "allelin", "mcp"));
}
