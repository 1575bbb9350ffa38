namespace Allelin;

/// <summary>What the Report a Bug sheet was given. A non-null <see cref="Diagnostics"/> asks for
/// them; the caller replaces it with the text it builds.</summary>
internal sealed class BugReportDraft
{
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public string Happened { get; set; } = "";
    public string Expected { get; set; } = "";
    public string Steps { get; set; } = "";
    public string Email { get; set; } = "";
    public byte[]? Screenshot { get; set; }
    public string? Diagnostics { get; set; }
    public string? DocumentPath { get; set; }
    public BugCrash? Crash { get; set; }
}
