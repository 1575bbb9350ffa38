/*
 * Checks DxfExport, which reads the page's answer into DxfFile entries, chooses where to write
 * them, writes them and builds the report. For every sheet, each file goes beside the chosen path
 * under its sheet name. For one sheet, only the first file goes to the chosen path. Parse also
 * returns the error to show when the answer can't be used, and Args builds the options sent to the
 * page.
 */
using System.Text.Json;
using Allelin;
using Xunit;

namespace Allelin.Tests.Markups;

// Export Markups to DXF: the page's answer read into files, the names they are written under,
// the files written, and the line that reports them.
public class DxfExportTests
{
    /// <summary>
    /// A successful page call whose value is the given JSON.
    /// </summary>
    static PageCallResult Answer(string json) => new(true, JsonDocument.Parse(json).RootElement.Clone(), "");

    [Fact]
    public void Every_sheet_export_writes_one_file_per_sheet_and_reports_them()
    {
        // The string entry and the page 4 entry have no text, so they are skipped.
        var files = DxfExport.Parse(Answer("""
            {"files":[{"page":0,"sheet":"Plan","text":"0\nSECTION","units":"ft"},
                      {"page":2,"text":"0\nEOF","note":"No scale: written in points."},
                      {"page":3,"sheet":"plan","text":"x"},
                      {"page":4},"junk"]}
            """), out string error);
        Assert.NotNull(files);
        Assert.Equal("", error);
        // Entries without text are skipped; a missing sheet name falls back to page + 1.
        Assert.Equal(["Plan", "3", "plan"], files!.Select(f => f.Sheet));
        // Units is read from the entry.
        Assert.Equal("ft", files[0].Units);

        string dir = Directory.CreateTempSubdirectory("dxf").FullName;
        try
        {
            // true selects every-sheet export; each file is named with the chosen name, a dash and
            // the sheet name.
            Assert.True(DxfExport.Write(Path.Combine(dir, "report.dxf"), files, true, out var written, out error));
            // Names that collide (ignoring case) count up from 2.
            Assert.Equal(["report - Plan.dxf", "report - 3.dxf", "report - plan 2.dxf"], written.Select(Path.GetFileName));
            // Each file holds its entry's text exactly as given.
            Assert.Equal("0\nSECTION", File.ReadAllText(written[0]));
            var report = DxfExport.Report(files, written, true);
            // The title counts the files, and the body adds the entry's note.
            Assert.Equal(("Exported 3 DXF files", "One per sheet with markups. No scale: written in points."), report!.Value);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void This_sheet_export_writes_the_first_file_at_the_chosen_path()
    {
        var files = new List<DxfExport.DxfFile> { new(0, "A", "one", "", null), new(1, "B", "two", "", null) };
        // For one sheet only the first file is written, at the chosen path; no files gives no
        // target.
        Assert.Equal(["/tmp/x/chosen.dxf"], DxfExport.Targets("/tmp/x/chosen.dxf", files, false));
        Assert.Empty(DxfExport.Targets("/tmp/x/chosen.dxf", [], false));
        // A single sheet without notes has nothing to add to the save.
        Assert.Null(DxfExport.Report(files, ["/tmp/x/chosen.dxf"], false));
        // With no files at all, the report uses NothingTitle.
        Assert.Equal((DxfExport.NothingTitle, "This sheet has no markups to write."), DxfExport.Report([], [], false)!.Value);
    }

    [Theory]
    [InlineData("{\"nofiles\":1}", true, DxfExport.FailedFallback)]
    [InlineData("42", true, DxfExport.FailedFallback)]
    [InlineData("null", false, "page failed")]
    [InlineData("null", false, "")]
    public void An_unusable_answer_gives_no_files_and_a_reason(string json, bool ok, string pageError)
    {
        var answer = new PageCallResult(ok, JsonDocument.Parse(json).RootElement.Clone(), pageError);
        Assert.Null(DxfExport.Parse(answer, out string error));
        // A failed call reports its own error when it has one. Otherwise, and for any answer
        // without files, FailedFallback is used.
        Assert.Equal(pageError.Length > 0 ? pageError : DxfExport.FailedFallback, error);
    }

    [Fact]
    public void The_answer_may_come_as_a_string_holding_the_object()
    {
        // The value is a JSON string whose text is the object, and Parse reads that text.
        var files = DxfExport.Parse(new PageCallResult(true, JsonSerializer.SerializeToElement("{\"files\":[{\"text\":\"t\"}]}"), ""), out _);
        // With no sheet and no page, the name reads 1.
        Assert.Equal("1", Assert.Single(files!).Sheet);
    }

    /// <summary>
    /// Slash, colon and tab each become a dash, and a blank name becomes sheet.
    /// </summary>
    [Theory]
    [InlineData("A/B: Plan", "A-B- Plan")]
    [InlineData("  ", "sheet")]
    [InlineData("Tab\there", "Tab-here")]
    public void Sheet_names_are_made_safe_for_file_names(string name, string safe) =>
        Assert.Equal(safe, DxfExport.Safe(name));

    /// <summary>
    /// The name is the document's name without folder or extension, then the sheet name for one
    /// sheet only, then markups.dxf. With no document it starts with markups.
    /// </summary>
    [Theory]
    [InlineData("/d/report.pdf", "Second Floor", false, "report Second Floor markups.dxf")]
    [InlineData("/d/report.pdf", "Second Floor", true, "report markups.dxf")]
    [InlineData(null, null, false, "markups markups.dxf")]
    public void The_suggested_name_names_the_sheet_only_for_one_sheet(string? doc, string? sheet, bool every, string name) =>
        Assert.Equal(name, DxfExport.FileName(doc, sheet, every));

    [Fact]
    public void Arguments_carry_the_scope_grouping_and_only_nonempty_sheet_names()
    {
        // With no sheet names, the sheetNames key is left out.
        Assert.Equal("{\"o\":{\"sheets\":\"all\",\"layerBy\":\"subject\"}}", DxfExport.Args(true, true, new()).ToJsonString());
        Assert.Equal("{\"o\":{\"sheets\":\"current\",\"layerBy\":\"layer\",\"sheetNames\":{\"0\":\"A1\"}}}",
            DxfExport.Args(false, false, new() { ["0"] = "A1" }).ToJsonString());
    }
}
