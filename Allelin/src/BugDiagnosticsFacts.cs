/*
 * Carries what BugReportDiagnostics.Build prints under a report's id. Build writes a line only for
 * a non-empty string, skips FreeDisk, Document and Crash when they are null, and prints the
 * Settings and log sections only when they hold lines.
 */
namespace Allelin;

/// <summary>Everything the diagnostics section prints, gathered off the window by the caller.</summary>
internal sealed class BugDiagnosticsFacts
{
    public string AppName { get; init; } = "";
    public string Version { get; init; } = "";
    public string Build { get; init; } = "";
    public bool Pro { get; init; }
    public string Platform { get; init; } = "";
    public string License { get; init; } = "";
    public string Os { get; init; } = "";
    public string Hardware { get; init; } = "";
    public IReadOnlyList<string> Displays { get; init; } = [];
    public string Language { get; init; } = "";
    public long? FreeDisk { get; init; }
    public BugDocumentFacts? Document { get; init; }
    public IReadOnlyList<string> Settings { get; init; } = [];
    public IReadOnlyList<string>? DocumentLog { get; init; }
    public IReadOnlyList<string>? AppLog { get; init; }
    public BugCrash? Crash { get; init; }
    /// <summary>
    /// Printed as UTC-style "u" text in the invariant culture.
    /// </summary>
    public DateTime Generated { get; init; }
}
