/*
 * Checks that BugReportBundle.Previous lists each report folder under the subject read from its
 * report.txt, newest first. A folder without that file is listed under its own name, and a missing
 * reports folder gives an empty list.
 */
using Allelin;
using Xunit;

namespace Allelin.Tests.Services;

// Help ▸ Previous Reports: the saved reports, listed from the reports folder.
public class BugReportPreviousTests
{
    [Fact]
    public void Written_reports_are_listed_newest_first_by_subject()
    {
        var reports = Path.Combine(Directory.CreateTempSubdirectory().FullName, "reports");
        var app = new BugAppFacts("Allelin PDF", "1.0", "test", false, "linux", "Debian 13");
        // Both reports get the current time, so only the folder names passed in set them apart.
        BugReportBundle.Write(new BugReportDraft { Kind = "Bug", Title = "Older" }, app, reports, "20260101-100000-aaaa", DateTime.Now);
        BugReportBundle.Write(new BugReportDraft { Kind = "Bug", Title = "Newer" }, app, reports, "20260102-100000-bbbb", DateTime.Now);
        // A folder without report.txt is listed under its name.
        Directory.CreateDirectory(Path.Combine(reports, "20250101-000000-cccc"));

        var listed = BugReportBundle.Previous(reports);

        // Each title puts the app name in brackets and then the kind before the draft title. The
        // bare folder, lowest by name, comes last.
        Assert.Equal(["[Allelin PDF] Bug: Newer", "[Allelin PDF] Bug: Older", "20250101-000000-cccc"], listed.Select(r => r.Title));
        // Folder holds the full path of the report's own folder, not its name alone.
        Assert.Equal(Path.Combine(reports, "20260102-100000-bbbb"), listed[0].Folder);
    }

    [Fact]
    public void No_reports_folder_lists_nothing() =>
        Assert.Empty(BugReportBundle.Previous(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
}
