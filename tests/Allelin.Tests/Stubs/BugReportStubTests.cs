/*
 * Starts the bug report server on a temporary folder and points the program at it through
 * ALLELIN_BUGREPORT_HOST. It then writes, zips and uploads a report with the program's own
 * BugReportBundle. The checks read what the server kept under the returned reference: a zip
 * holding report.txt, and a JSON record naming the report id and the user agent.
 */
using System.IO.Compression;
using Allelin;
using Stubs;
using Xunit;

namespace Allelin.Tests.Stubs;

// The bug-report stand-in (stubs/BugReports), sent a bundle the program wrote and zipped.
[Collection(StandIns.Name)]
public class BugReportStubTests
{
    [Fact]
    public async Task Bundle_is_uploaded_and_kept()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        await using var server = BugReportServer.Start(folder);
        // The variable is put back on dispose; the collection runs one test at a time because the
        // setting is process-wide.
        using var bugreporthost = StandIns.Env("ALLELIN_BUGREPORT_HOST", server.Urls.First());
        var draft = new BugReportDraft { Kind = "Bug", Title = "Stamp lands off the page", Happened = "It moved.", Email = "a@b.invalid" };
        // The system line as both programs' AppFacts() build it, with its " · ".
        var app = new BugAppFacts("Allelin PDF", "1.0", "test", false, "linux", "Debian GNU/Linux 13 (trixie) · X64");
        var report = BugReportBundle.Write(draft, app, Path.Combine(folder, "reports"), "report-1", DateTime.UtcNow);
        var zip = Path.Combine(folder, "report-1.zip");
        BugReportBundle.Zip(report, zip);

        // The user agent is built from the app facts. The last assert expects the system line's "
        // · " to appear as "; " in what the server recorded.
        var reference = await BugReportBundle.UploadAsync(report, zip, $"Allelin/{app.Version} ({app.Os}; {app.AppName})");

        Assert.StartsWith("AR-", reference);
        // The server stores each upload as <reference>.zip and <reference>.json in the folder it
        // was started on.
        using var kept = ZipFile.OpenRead(Path.Combine(folder, reference + ".zip"));
        Assert.Contains(kept.Entries, e => e.Name == "report.txt");
        Assert.Contains("report-1", File.ReadAllText(Path.Combine(folder, reference + ".json")));
        Assert.Contains("(trixie); X64; Allelin PDF", File.ReadAllText(Path.Combine(folder, reference + ".json")));
    }
}
