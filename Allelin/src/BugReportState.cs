using System.Text.Json;

namespace Allelin;

/// <summary>
/// What Report a Bug remembers between runs: the reporter's e-mail, the crash last offered, the last
/// report sent, and "never ask" for crash offers. A crash is offered once, and only while it is recent.
/// </summary>
internal sealed class BugReportState
{
    /// <summary>A crash older than this is not offered or attached.</summary>
    public static readonly TimeSpan Recent = TimeSpan.FromDays(7);

    public string Email { get; set; } = "";
    public bool NeverAskCrash { get; set; }
    public DateTime? CrashOffered { get; set; }
    public DateTime? LastSent { get; set; }

    const string FileName = "bug-report.json";

    public static BugReportState Load(string folder)
    {
        try { return JsonSerializer.Deserialize<BugReportState>(File.ReadAllText(Path.Combine(folder, FileName))) ?? new(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    public void Save(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, FileName), JsonSerializer.Serialize(this));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>A recent crash newer than the last report goes with a report made now.</summary>
    public bool ShouldInclude(DateTime crash, DateTime now) =>
        now - crash <= Recent && crash <= now && (LastSent is not { } sent || crash > sent);

    /// <summary>The crash is offered once: not when already offered or already reported.</summary>
    public bool ShouldOffer(DateTime crash, DateTime now) =>
        !NeverAskCrash && ShouldInclude(crash, now) && CrashOffered != crash;
}
