/*
 * Tests the on-disk set operations inside a temporary root that Dispose deletes.
 * SheetSets.ListFolder lists a folder's PDFs in the order SetDefinition keeps, and SheetSets.Pair
 * matches set files with newer files by name. RenameFiles plans, applies and undoes renames built
 * from sheet numbers and titles. Touch creates each test file under the root, with its relative
 * path as content.
 */
using Allelin;
using Xunit;

namespace Allelin.Tests.Review;

// The files of a set on disk: Open Folder as Set lists them, Slip-Sheet Set pairs them with a newer
// issue, and Rename Files from Sheets renames them (and Undo Rename puts the names back).
public class SetFilesTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own root.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("review-setfiles-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    string Touch(string relative)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, relative);
        return path;
    }

    [Fact]
    public void A_folder_lists_its_pdfs_in_the_kept_order_without_issued_copies()
    {
        // The listing must skip the text file, the copy in the "Issued" folder and the one under
        // .allelin, while the upper-case .PDF in a subfolder counts.
        Touch("B-201.pdf"); Touch("A-101.pdf"); Touch("notes.txt");
        Touch("Struct/S-101.PDF"); Touch("Issued 2026-05-01/A-101.pdf"); Touch(".allelin/x.pdf");
        // The stored order names only S-101, which puts it first; the other two follow by name.
        Assert.True(SetDefinition.Update(_root, new KeyValuePair<string, System.Text.Json.Nodes.JsonNode?>("order",
            SetDefinition.OrderJson(_root, [Path.Combine(_root, "Struct/S-101.PDF")]))));

        var files = SheetSets.ListFolder(_root);

        // Separators are normalized so the check holds whatever the platform's separator.
        Assert.Equal(["Struct/S-101.PDF", "A-101.pdf", "B-201.pdf"],
            files.Select(f => SetPaths.Relative(_root, f.Path).Replace('\\', '/')));
    }

    [Theory]
    [InlineData("A-101.pdf", "A-101 Rev 3.pdf", true)]
    [InlineData("A-101.pdf", "a_101_R2.pdf", true)]
    [InlineData("A-101 (B).pdf", "A 101.pdf", true)]
    [InlineData("A-101.pdf", "A-102.pdf", false)]
    public void Files_pair_by_name_with_revision_suffixes_aside(string current, string newer, bool paired)
    {
        // Pair gets plain equality as its comparer, so the matches come from how it reduces the
        // names: case, separators and suffixes like "Rev 3", "_R2" and "(B)" are set aside.
        var set = new List<SetFile> { new(Touch("set/" + current), current, Path.Combine(_root, "set")) };
        var pairs = SheetSets.Pair(set, [Touch("new/" + newer)], (a, b) => a == b);
        Assert.Equal(paired, pairs.Count == 1);
    }

    [Fact]
    public void Renaming_from_sheets_plans_conflicts_renames_and_undoes()
    {
        // A file already holds the name b would get, so b's row must conflict.
        var a = Touch("a.pdf"); var b = Touch("b.pdf"); var c = Touch("c.pdf"); Touch("A-102 - Roof.pdf");
        var sources = new List<RenameSource>
        {
            new(a, "A-101", "Ground: Floor", "2"),
            new(b, "A-102", "Roof"),
            new(c, ""),
        };

        // The template fills in number and title; c has no number and gets NoNumber.
        var rows = RenameFiles.Plan(sources, "{number} - {title}", RenameFiles.Listing);

        Assert.Equal([RenameStatus.Rename, RenameStatus.Conflict, RenameStatus.NoNumber], rows.Select(r => r.Status));
        // The colon in "Ground: Floor" is replaced with a hyphen in the file name.
        Assert.Equal("A-101 - Ground- Floor.pdf", Path.GetFileName(rows[0].To));

        // Only the Rename row moves a file; the conflict and the missing number are left alone.
        var done = RenameFiles.Apply(_root, rows, "{number} - {title}", DateTimeOffset.UnixEpoch);
        Assert.Single(done.Files);
        Assert.True(File.Exists(rows[0].To));
        Assert.False(File.Exists(a));
        // Apply leaves a record under the root that Undo can reverse.
        Assert.True(RenameFiles.CanUndo(_root));

        var undone = RenameFiles.Undo(_root);
        // Undo moves the renamed file back to a and clears the record, so no second undo is
        // offered.
        Assert.Equal([new RenameMove(rows[0].To, a)], undone.Files);
        Assert.True(File.Exists(a));
        Assert.False(RenameFiles.CanUndo(_root));
    }
}
