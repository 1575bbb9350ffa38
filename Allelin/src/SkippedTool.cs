namespace Allelin;

/// <summary>A tool the drawing view left out of a tool set transfer, and why.</summary>
internal sealed record SkippedTool(string Name, string Reason);
