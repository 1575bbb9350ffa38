/*
 * Covers BugReportState's rule for offering a crash report and its saving and loading in a folder.
 * Also covers what BugReportDiagnostics removes from the text and settings it reports, and
 * BugReportText's email check.
 */
using System.Text.Json.Nodes;
using Allelin;
using Xunit;

namespace Allelin.Tests.Services;

// Report a Bug and the crash-report offer: what is offered when, and what the diagnostics leave out.
public class BugReportTests
{
    /// <summary>
    /// A fixed UTC time keeps the offer window independent of the clock.
    /// </summary>
    static readonly DateTime Now = new(2026, 4, 2, 9, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// An offer needs a recent crash (one hour qualifies, eight days does not). It also needs that
    /// crash not to have been offered yet, no report sent since it, and the never-ask choice off.
    /// </summary>
    [Theory]
    [InlineData(1, null, null, false, true)]
    [InlineData(8 * 24, null, null, false, false)]   // too old
    [InlineData(1, 2, null, false, false)]            // already offered (the same crash)
    [InlineData(1, null, 0, false, false)]            // a report went out after it
    [InlineData(1, null, null, true, false)]          // never ask
    public void A_crash_is_offered_once_while_recent(int hoursAgo, int? offeredHoursAgo, int? sentHoursAgo, bool never, bool offered)
    {
        // The crash time is set this many hours before Now.
        var crash = Now.AddHours(-hoursAgo);
        // Any offered value records this same crash time as offered, and any sent value sets a
        // send that many hours before Now.
        var state = new BugReportState
        {
            NeverAskCrash = never,
            CrashOffered = offeredHoursAgo is null ? null : crash,
            LastSent = sentHoursAgo is { } s ? Now.AddHours(-s) : null,
        };
        Assert.Equal(offered, state.ShouldOffer(crash, Now));
    }

    [Fact]
    public void State_survives_a_restart()
    {
        var folder = Path.Combine(Path.GetTempPath(), "allelin-bug-" + Guid.NewGuid());
        try
        {
            new BugReportState { Email = "ada@example.com", CrashOffered = Now }.Save(folder);
            var read = BugReportState.Load(folder);
            Assert.Equal("ada@example.com", read.Email);
            Assert.Equal(Now, read.CrashOffered);
            // A folder that doesn't exist loads default state, whose Email is empty rather than
            // null.
            Assert.Equal("", BugReportState.Load(folder + "-missing").Email);
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>
    /// Absolute Unix paths, Windows paths and home-relative paths become {path}. A slash between
    /// numbers or words is left alone.
    /// </summary>
    [Theory]
    [InlineData("Couldn't open /home/ada/Projects/A-101.pdf", "Couldn't open {path}")]
    [InlineData(@"at C:\Users\ada\Desktop\plan.pdf line 3", "at {path} line 3")]
    [InlineData("~/drawings/x.pdf and 1 / 2 and and/or", "{path} and 1 / 2 and and/or")]
    public void Paths_are_scrubbed(string text, string scrubbed) =>
        Assert.Equal(scrubbed, BugReportDiagnostics.ScrubPaths(text));

    [Fact]
    public void Settings_lines_leave_out_emails_tokens_and_keys()
    {
        // Keys for an email, a token or a licence key are dropped, and an array shows only its
        // item count. The remaining lines come out sorted by key, so recent precedes zoom.
        var lines = BugReportDiagnostics.SettingLines(JsonNode.Parse("""{"zoom":1.5,"bugEmail":"a@b.c","syncToken":"t","licenseKey":"k","recent":["/home/a/x.pdf"]}""")!.AsObject());
        Assert.Equal(["recent: [1 items]", "zoom: 1.5"], lines);
    }

    /// <summary>
    /// Empty text is accepted. Otherwise the check needs a single @, something before it, a dotted
    /// domain and no spaces.
    /// </summary>
    [Theory]
    [InlineData("", true)]
    [InlineData("ada@example.com", true)]
    [InlineData("ada@example", false)]
    [InlineData("ada@@example.com", false)]
    [InlineData("@example.com", false)]
    [InlineData("ada @example.com", false)]
    public void An_email_is_empty_or_looks_like_one(string email, bool ok) =>
        Assert.Equal(ok, BugReportText.EmailLooksRight(email));
}
