/*
 * Builds sets of generated sheets, each with a number and title in the title block, and opens the
 * first file the way the program does. It then calls the page's set functions: batch runs, the
 * transmittal, the set check, set compare, bulletins, issue review, client copies and trace paper.
 * Arguments are built by the program's own helper types, and results are read by its parsers.
 * Other files reach the page only as served URLs from Files or Export. Export also registers the
 * local path that a page-side export is written to. Markups are saved with MarkAsync before any
 * operation that reads them. Written output is checked by opening it again or by reading its text
 * with pdf.js through TextAsync.
 */
using System.Text.Json.Nodes;
using Allelin.Tests.WebKitTests;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>The viewer page's set work in the Linux program's web view: a set's files read, changed
/// and summed up by the batch, the transmittal, Check Set, bulletins, Issue Review, client copies and
/// trace paper, called with the program's own arguments and read by its own parsers; each file written
/// opened again.</summary>
public class SetsPageTests
{
    [Fact]
    public Task RunsOverTheSetsFilesSavingTheChangedOnesAndSummingThemUp() => Gui.Run(async () =>
    {
        // a.pdf is the open document; b.pdf sits beside it in the same folder.
        using var s = await OpenAsync(("a.pdf", [("A-101", "FLOOR PLAN", "")]), ("b.pdf", [("A-201", "ELEVATIONS", "")]));
        await MarkAsync(s, ("m1", "rect", 0, ""));
        var files = Files(s, "a.pdf", "b.pdf");
        // The progress model is sized to the two files and fed each batchProgress message posted
        // during the status run.
        var progress = new SetProgressModel(SetOp.Status, files.Count);
        // The markups run with save 'never' only reads. a.pdf has the one markup just saved, and
        // b.pdf has none.
        var read = BatchResult.Parse(await s.ValueAsync("return await window.allelin.batch.runAll(files, 'markups', {}, { save: 'never' })", Run(files)), out _);
        Assert.Equal([1, 0], read.Select(r => SetFileModel.From(r.Key, r.File, "", r).Model.Markups.Count));

        // Only the first file names m1, so only a.pdf gets a status change to write.
        var status = files.Select((f, i) => SetBatch.StatusFile(f, i == 0 ? ["m1"] : [])).ToList();
        var run = BatchResult.Parse(await s.ValueAsync("return await window.allelin.batch.runAll(files, 'setStatus', args, { save: 'changed' })",
            Run(status, SetBatch.StatusArgs("Accepted")), m => { if (PageMessage.Type(m) == "batchProgress") progress.Apply(BatchProgressMessage.Parse(m)); }), out _);
        // With save 'changed', only the file whose markups changed is written.
        Assert.Equal([true, false], run.Select(r => r.Saved));
        // This is the label left after the last progress message of the run.
        Assert.Equal("Finishing…", progress.Label);
        // batch.entry is read for the open file's key only. It is returned as a JSON string so the
        // entry crosses into C# whole.
        var after = JsonNode.Parse((await s.ValueAsync("return JSON.stringify(keys.map(function (k) { return window.allelin.batch.entry(k); }))",
            new() { ["keys"] = new JsonArray(s.Path) })).GetString()!)!.AsArray();
        // Ops against an empty model turns the entry into ops. The first op's markup must carry
        // the new status.
        Assert.Equal("Accepted", PageTools.Str(SetSaveLog.Ops(DocumentModel.Empty, after[0], "Ann", DateTimeOffset.UtcNow)[0]["markup"]?["status"]));
        // The file is opened again from disk, so the status checked next is the saved one.
        await s.OpenFileAsync(s.Path);
        Assert.Equal("Accepted", Markup.Status((await s.ModelAsync()).Markups[0]));

        var summary = Path.Combine(s.Folder.FullName, "set summary.pdf");
        // beginSummary has to come before the runAll that adds each file's part. finishSummary
        // then writes the whole summary to args.target and answers the bytes written.
        var done = await s.ValueAsync("""
            window.allelin.batch.beginSummary();
            const results = JSON.parse(await window.allelin.batch.runAll(files, "summary", args, { save: "never" }));
            const bytes = await window.allelin.batch.finishSummary(args.target, { title: args.setName });
            return JSON.stringify({ results: results, bytes: bytes });
            """, Run(files, SetBatch.SummaryArgs(Export(s, summary), "set")));
        BatchResult.Parse(done, out var extra);
        // The byte count the page reports must equal the size of the file on disk.
        Assert.Equal(new FileInfo(summary).Length, (long)Styles.Number(extra["bytes"])!);
        var flat = Path.Combine(s.Folder.FullName, "flat a.pdf");
        await s.ValueAsync("return await window.allelin.batch.runAll(files, 'flatten', args, { save: 'never' })", Run([SetBatch.FlattenFile(files[0], Export(s, flat))]));
        // OpenFileAsync answers the page count. The flattened copy has the one sheet and no
        // markups left in the model.
        Assert.Equal((1, 0), (await s.OpenFileAsync(flat), (await s.ModelAsync()).Markups.Count));
        // The summary's first page holds the file heading and its markup table row, as pdf.js
        // reads the words.
        Assert.Contains("a.pdf · 1 markup Sheet Markup Author Date Status Layer Comment 1 Rectangle Ann", await TextAsync(s, summary, 0));
    });

    [Fact]
    public Task WritesTheTransmittalCheckedAgainstTheIndex() => Gui.Run(async () =>
    {
        using var s = await OpenAsync(("a.pdf", [("A-101", "FLOOR PLAN", ""), ("A-102", "ROOF PLAN", "")]));
        await s.ValueAsync("return await window.allelin.batch.runAll(files, 'markups', {}, { save: 'never' })", Run(Files(s, "a.pdf")));
        var target = Path.Combine(s.Folder.FullName, "transmittal.pdf");
        // The index lists A-101, which is in the file, and A-501, which is not. A-102 is in the
        // file but missing from the index.
        var index = new JsonArray(new JsonObject { ["number"] = "A-101", ["title"] = "FLOOR PLAN", ["rev"] = "2" }, new JsonObject { ["number"] = "A-501", ["title"] = "DETAILS", ["rev"] = "" });
        // The two IndexSheet entries are sheet indexes 0 and 1 of the open file.
        var sheets = new[] { new IndexSheet(s.Path, "a.pdf", 0, "", ""), new IndexSheet(s.Path, "a.pdf", 1, "", "") };
        var bytes = await s.ValueAsync("return await window.allelin.batch.transmittal(url, options)",
            TransmittalBatch.Args(Export(s, target), TransmittalBatch.Options(s.Folder.FullName, "2026-05-01", sheets, index)));
        // The returned number is the transmittal's size in bytes.
        Assert.Equal(new FileInfo(target).Length, bytes.GetInt64());
        var text = await TextAsync(s, target, 0);
        Assert.Contains("A-102 ROOF PLAN", text);
        // A-102 is marked as missing from the index, and A-501 is still listed, though the file
        // has no such sheet.
        Assert.Contains("Not in the index", text);
        Assert.Contains("A-501 DETAILS", text);
    });

    [Fact]
    public Task ChecksTheSetAndExportsTheReport() => Gui.Run(async () =>
    {
        // Three problems are set up in a.pdf and b.pdf. A-101 refers to A-301, which no file
        // holds, and b.pdf repeats A-101. In a.pdf, A-103 follows A-101, leaving a gap in the
        // numbering.
        using var s = await OpenAsync(("a.pdf", [("A-101", "FLOOR PLAN", "SEE A-301"), ("A-103", "ROOF PLAN", "")]), ("b.pdf", [("A-101", "FLOOR PLAN", "")]));
        var run = await s.ValueAsync("return await window.allelin.batch.checkSet(files, args);", Run(Files(s, "a.pdf", "b.pdf"), SetCheck.SetArgs([], null)));
        BatchResult.Parse(run, out var extra);
        var report = SetCheck.Parse(extra);
        var found = report.Findings.Where(f => f.IsError || f.Check == "gap").Select(f => (f.Check, f.File, f.Sheet)).ToList();
        // Only errors and gaps are kept here, in the order the report lists them.
        Assert.Equal([("ref", "a.pdf", "A-101"), ("duplicate", "b.pdf", "A-101"), ("gap", "a.pdf", "A-103")], found);
        Assert.Equal((2, 3), (report.Files, report.Sheets));
        // Besides the findings, the batch answer includes an issue object with a last entry.
        Assert.NotNull(extra["issue"]?["last"]);

        // setCheck.run checks the open document alone. Its gap finding gives the key used to
        // ignore it.
        var one = SetCheck.Parse(await s.ValueAsync("return await window.allelin.setCheck.run(o);", SetCheck.RunArgs(null)));
        var gap = one.Findings.Single(f => f.Check == "gap");
        await s.ValueAsync("return window.allelin.setCheck.setIgnored(keys, on);", SetCheck.IgnoreArgs([gap.Key], true));
        // After a re-run, the ignored gap is still reported, now flagged as ignored rather than
        // dropped.
        Assert.True(SetCheck.Parse(await s.ValueAsync("return await window.allelin.setCheck.run(o);", SetCheck.RunArgs(null))).Findings.Single(f => f.Check == "gap").Ignored);
        var csv = Path.Combine(s.Folder.FullName, "check.csv");
        var answer = await s.ValueAsync("return await window.allelin.setCheck.export(o);", SetCheck.ExportArgs("csv", report, "Set check", "set", DateTimeOffset.Now));
        // The export answer is written by the program's writer. The error text becomes the
        // assertion's message if the write fails.
        Assert.True(SetCheck.WriteExport("csv", answer, csv, out var error), error);
        Assert.Contains("Error,a.pdf,A-101 FLOOR PLAN,Sheet reference", File.ReadAllText(csv));
    });

    [Fact]
    public Task ComparesTheSetsAndCountsTheSheetsCompared() => Gui.Run(async () =>
    {
        // A-102 carries a note in a.pdf that a rev1.pdf lacks, so exactly one of the two sheets
        // differs.
        using var s = await OpenAsync(("a.pdf", [("A-101", "FLOOR PLAN", ""), ("A-102", "ROOF PLAN", "SEE A-301")]), ("a rev1.pdf", [("A-101", "FLOOR PLAN", ""), ("A-102", "ROOF PLAN", "")]));
        // The previous set is a rev1.pdf; the open a.pdf is passed as the current files.
        var args = BatchCompareSettings.Default.ToArgs(SetBatch.FilesArg(Files(s, "a rev1.pdf")), null, null, "a", "a rev1");
        var run = await s.ValueAsync("return await window.allelin.batch.compareSets(files, args.previous, args)", Run(Files(s, "a.pdf"), args));
        var result = BatchCompareResult.From(BatchResult.Parse(run, out var extra), extra);
        // Both sheets pair up by number, and one of them changed.
        Assert.Equal((2, 2, 1), (result.Sheets, result.Paired, result.Changed));
    });

    [Fact]
    public Task IssuesABulletinOfTheCloudsWithTheRevisionOnTheSheets() => Gui.Run(async () =>
    {
        using var s = await OpenAsync(("a.pdf", [("A-101", "FLOOR PLAN", ""), ("A-102", "ROOF PLAN", "")]));
        // The cloud is on sheet index 1, A-102. MarkAsync gives a revcloud revision 2 with the
        // description Doors.
        await MarkAsync(s, ("c1", "revcloud", 1, "Door moved"));
        var candidates = IssueBulletin.ParseCandidates(await s.ValueAsync("return await window.allelin.bulletin.candidates(o);", IssueBulletin.CandidatesArgs()));
        // The cloud is offered as a change on A-102, under the revision it carries.
        Assert.Equal([("c1", "A-102", "2")], candidates.Changes.Select(c => (c.Id, c.Sheet, c.Number)));
        Assert.Equal(("2", "1"), (candidates.Current, candidates.Next));

        var target = Path.Combine(s.Folder.FullName, "Bulletin 1.pdf");
        // The bulletin's output path is registered against the open document's URL before the page
        // exports.
        DocumentScheme.SetExportTarget(s.Url, target);
        var request = new BulletinRequest(IssueBulletin.InitialPicks(candidates), "Bulletin", candidates.Next, "2026-05-01", "Doors", "Tower",
            "Owner", "Ann", "", candidates.Letter, true, true, true);
        var written = IssueBulletin.ParseResult(await s.ValueAsync("return await window.allelin.bulletin.issue(o);", IssueBulletin.IssueArgs(request, null)))!;
        Assert.Equal(("Bulletin 1", "2", 1, 1, true), (written.Name, written.Revision, written.Sheets, written.Changes, written.Added));
        // The page count reported for the bulletin matches the page count of the written file.
        Assert.Equal(written.Pages, await s.OpenFileAsync(target));
        // The first page lists the sheet with its revision number and description.
        Assert.Contains("A-102 ROOF PLAN 2 Doors", await TextAsync(s, target, 0));
        // The last page of the bulletin holds sheet A-102.
        Assert.Contains("A-102", await TextAsync(s, target, written.Pages - 1));
    });

    [Fact]
    public Task ReviewsTheSheetsSignsThemOffAndRecordsTheIssue() => Gui.Run(async () =>
    {
        using var s = await OpenAsync(("a.pdf", [("A-101", "FLOOR PLAN", "1/4\" = 1'-0\""), ("A-102", "ROOF PLAN", "1/4\" = 1'-0\"")]));
        await MarkAsync(s, ("m1", "text", 1, "Check the roof"));
        // The set check runs before the review.
        await s.ValueAsync("return await window.allelin.setCheck.run(o);", SetCheck.RunArgs(null));
        var review = IssueReview.Parse(await s.ValueAsync("return window.allelin.issue.review(o);", IssueReview.ReviewArgs(null)));
        // A-101 is ready with no open markups. A-102 is not ready, with the one text markup open.
        Assert.Equal([("A-101", true, 0), ("A-102", false, 1)], review.Rows.Select(r => (r.Sheet, r.Ready, r.Open)));
        // Only the first row's key is signed off.
        var signed = IssueReview.Parse(await s.ValueAsync("return window.allelin.issue.signOff(o);", IssueReview.SignOffArgs([review.Rows[0].Key], true, "Ann", null)));
        Assert.Equal([true, false], signed.Rows.Select(r => r.SignedOff));
        var recorded = IssueReview.Parse(await s.ValueAsync("return window.allelin.issue.record(o);", IssueReview.RecordArgs("Issue 1", "2026-05-01", null)));
        // The issue is recorded under its name, and the sign-off on the first row no longer shows
        // after recording.
        Assert.Equal(("Issue 1", false), (recorded.BaselineName, recorded.Rows[0].SignedOff));

        var target = Path.Combine(s.Folder.FullName, "review.pdf");
        DocumentScheme.SetExportTarget(s.Url, target);
        Assert.NotNull(IssueBulletin.Object(await s.ValueAsync("return await window.allelin.issue.export(o);", IssueReview.ExportArgs("Issue review", "Tower", DateTimeOffset.Now, null))));
        Assert.Contains("Last issue: Issue 1, 2026-05-01", await TextAsync(s, target, 0));
    });

    [Fact]
    public Task SendsTheClientOnlyTheMarkupsChosen() => Gui.Run(async () =>
    {
        using var s = await OpenAsync(("a.pdf", [("A-101", "FLOOR PLAN", "")]));
        await MarkAsync(s, ("m1", "rect", 0, "Ours only"), ("m2", "text", 0, "For the client"));
        // Moving m1 to the Internal layer sets up the layer the copy will exclude.
        await s.Run("window.allelin.model.update('m1', m => { m.layer = 'Internal'; })");
        var summary = ClientCopySummary.Parse(await s.ValueAsync(ClientCopyPage.SummaryBody, new JsonObject()));
        Assert.Equal([("Internal", 1)], summary.Layers.Select(l => (l.Name, l.Count)));
        var options = new ClientCopyOptions(Authors: false, ExcludeLayers: ["Internal"]);
        // Excluding Internal leaves only m2 of the two markups.
        Assert.Equal("1 of 2 markups go to the client.", summary.CountLine(options));

        var target = Path.Combine(s.Folder.FullName, ClientCopyText.FileName(s.Path));
        DocumentScheme.SetExportTarget(s.Url, target);
        var calls = new PageCalls();
        var (id, answer) = calls.Begin();
        // The export is started through SyncScripts.Async with an id from PageCalls. The test does
        // not wait on the answer; it waits for the exported message that follows.
        await s.Page.Web.EvaluateJavascriptAsync(SyncScripts.Async(id, ClientCopyPage.ExportBody, ClientCopyPage.ExportArgs(options), SyncScripts.WebKitPost));
        var exported = await s.WaitForAsync("exported");
        Assert.True(ClientCopyPage.IsClientExport(exported));
        // Report is checked against the exported message; the export is shown to be a client copy
        // by IsClientExport.
        Assert.Equal((1, 1, false), ClientCopyPage.Report(exported));
        await s.OpenFileAsync(target);
        var copy = await s.ModelAsync();
        // Only m2 is in the copy, and its author is empty because Authors is false.
        Assert.Equal([("m2", "")], copy.Markups.Select(m => (Markup.Id(m), Markup.Author(m))));
    });

    [Fact]
    public Task LaysTracePaperOverASheetDrawsOnItAndMergesItDown() => Gui.Run(async () =>
    {
        using var s = await OpenAsync(("a.pdf", [("A-101", "FLOOR PLAN", ""), ("A-102", "ROOF PLAN", "")]));
        await s.Run(TracePaper.Add());
        // Adding a trace sheet posts trace states, and the first state with an active sheet is
        // taken.
        var state = await TraceAsync(s, t => t.Active != null);
        var sheet = state.ActiveSheet!;
        Assert.Equal(("Trace 1", true, sheet.Id), (sheet.Name, sheet.IsYellow, state.DrawingOnSheet?.Id));
        // A pen stroke drawn on the page goes onto the active trace sheet.
        await s.Run("const m = window.allelin.model; m.put(m.make('pen', 0, { points: [[200, 300], [400, 500]] }))");
        // Tinting the first sheet white and adding a second one run as one script.
        await s.Run(TracePaper.SetTint(sheet.Id, "white") + "\n" + TracePaper.Add());
        // The wait holds until both sheets exist and the new one is active.
        state = await TraceAsync(s, t => t.Sheets.Count == 2 && t.Active != sheet.Id);
        // Sheets are listed newest first. The pen stroke stays on Trace 1.
        Assert.Equal([("Trace 2", 0), ("Trace 1", 1)], state.Sheets.Select(t => (t.Name, t.Markups)));
        Assert.True(state.Sheets[1].IsWhite);

        var top = state.ActiveSheet!.Id;
        var text = (await s.ValueAsync(TraceSheets.CopySheetBody, TraceSheets.IdArgs(sheet.Id))).GetString()!;
        Assert.True(TraceSheets.IsSheetClipboard(text));
        // The copied sheet is pasted onto page index 1.
        var pasted = TraceSheetResult.Parse(await s.ValueAsync(TraceSheets.PasteSheetBody, TraceSheets.PasteArgs(text, TraceSheets.Options([1], false, false))));
        Assert.True(pasted.Ok, pasted.Reason);
        var plan = TraceSheetResult.Parse(await s.ValueAsync(TraceSheets.MergePlanBody, TraceSheets.MergeArgs(top, "down")));
        // Merging Trace 2 down targets Trace 1, and their tints differ because Trace 1 was made
        // white.
        Assert.Equal((true, true, "Trace 1"), (plan.Ok, plan.TintsDiffer, plan.TargetName));
        Assert.True(TraceSheetResult.Parse(await s.ValueAsync(TraceSheets.MergeBody, TraceSheets.MergeArgs(top, "down"))).Ok);

        await s.Run("window.allelin.save()");
        await s.WaitForAsync("saved");
        var target = Path.Combine(s.Folder.FullName, TraceSheets.ExportName(s.Path, "Trace 1"));
        DocumentScheme.SetExportTarget(s.Url, target);
        await s.ValueAsync(TraceSheets.ExportBody, TraceSheets.ExportArgs(sheet.Id, false));
        // The trace export opens as a one-page file.
        Assert.Equal(1, await s.OpenFileAsync(target));
        await s.OpenFileAsync(s.Path);
        await s.Run("window.allelin.goTo(1)");
        // On page index 1 after reopening, the pasted copy is there under a suffixed name and
        // keeps its one markup.
        Assert.Equal([("Trace 1 (2)", 1)], (await TraceAsync(s, t => t.Page == 1)).Sheets.Select(t => (t.Name, t.Markups)));
    });

    /// <summary>
    /// The page's batch calls read files and args from one object. args defaults to an empty
    /// object.
    /// </summary>
    private static JsonObject Run(IEnumerable<JsonObject> files, JsonObject? args = null)
        => new() { ["files"] = SetBatch.FilesArg(files), ["args"] = args ?? new JsonObject() };

    /// <summary>A set's files in a folder of their own, the first open in the page as the program opens it.</summary>
    private static async Task<ViewerDoc> OpenAsync(params (string Name, (string Number, string Title, string Note)[] Sheets)[] files)
    {
        // Only the first file is loaded into the viewer; the rest are written into its folder.
        var s = await ViewerDoc.LoadAsync(Pdf(files[0].Sheets), files[0].Name);
        foreach (var (name, sheets) in files[1..]) s.Write(name, Pdf(sheets));
        // The open file is opened once more through OpenFileAsync, the way the program opens it.
        await s.OpenFileAsync(s.Path);
        return s;
    }

    /// <summary>The set's files of these names, as the batch takes them.</summary>
    private static List<JsonObject> Files(ViewerDoc s, params string[] names) =>
        names.Select(n => Path.Combine(s.Folder.FullName, n)).Select(p => SetBatch.FileArg(s.Serve(p), p)).ToList();

    /// <summary>
    /// This serves an output path that does not exist yet. The page writes to that URL, and the
    /// scheme stores the bytes at the registered path.
    /// </summary>
    private static string Export(ViewerDoc s, string file)
    {
        var url = s.Serve(file);
        DocumentScheme.SetExportTarget(url, file, false);
        return url;
    }

    /// <summary>Markups on the open document ({ id, type, sheet, words }), saved into it.</summary>
    private static async Task MarkAsync(ViewerDoc s, params (string Id, string Type, int Sheet, string Words)[] marks)
    {
        // All markups in one call share a single timestamp.
        var at = DateTimeOffset.UtcNow;
        var ops = new JsonArray([.. marks.Select(m =>
        {
            var markup = new JsonObject
            {
                ["id"] = m.Id, ["type"] = m.Type, ["page"] = m.Sheet, ["author"] = "Ann", ["contents"] = m.Words,
                ["geometry"] = new JsonObject { ["rect"] = new JsonArray(300, 300, 500, 400) },
            };
            // A revcloud gets revision 2 with a description, which bulletin candidates read.
            if (m.Type == "revcloud") markup["revision"] = new JsonObject { ["number"] = "2", ["description"] = "Doors" };
            return (JsonNode)Markup.Put(markup, at);
        })]);
        // applyEdits takes the put ops as one statement, and the save right after it writes them
        // to the file.
        await s.Run(Js.Statement("applyEdits", ops));
        await s.Run("window.allelin.save()");
        // saveFailed is also awaited, so a failed save fails this assertion instead of leaving the
        // wait unanswered.
        Assert.Equal("saved", PageMessage.Type(await s.WaitForAsync("saved", "saveFailed")));
    }

    /// <summary>The words on a sheet of a file, as pdf.js reads them.</summary>
    private static async Task<string> TextAsync(ViewerDoc s, string file, int sheet) => (await s.ValueAsync("""
        const bytes = new Uint8Array(await (await fetch(url)).arrayBuffer());
        const doc = await pdfjsLib.getDocument({ data: bytes }).promise;
        return (await (await doc.getPage(i + 1)).getTextContent()).items.map(t => t.str).filter(t => t.trim()).join(' ');
        """.Replace("pdfjsLib", "(await import('./vendor/pdfjs/build/pdf.mjs'))"), new JsonObject { ["url"] = s.Serve(file), ["i"] = sheet })).GetString()!;

    /// <summary>The first trace state the page reports that `wanted` takes.</summary>
    private static async Task<TraceState> TraceAsync(ViewerDoc s, Func<TraceState, bool> wanted)
    {
        // Trace messages are read one after another until one satisfies wanted. Earlier states are
        // skipped, and the loop has no limit of its own.
        for (var state = TraceState.Parse(await s.WaitForAsync("trace")); ; state = TraceState.Parse(await s.WaitForAsync("trace")))
            if (wanted(state)) return state;
    }

    /// <summary>Sheets of 36 x 24 in, each with its number and title in the title block and a note.</summary>
    private static byte[] Pdf((string Number, string Title, string Note)[] sheets)
    {
        // Objects 1 to 3 are the catalog, the page tree and the shared font. Sheet i then has its
        // page object at 4 + 2i and its content stream at 5 + 2i.
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", sheets.Select((_, i) => $"{4 + 2 * i} 0 R"))}] /Count {sheets.Length} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
        // Invariant formatting keeps the numbers in the content stream culture-independent.
        string Text(string t, int x, int y, int size) => FormattableString.Invariant($"BT /F1 {size} Tf {x} {y} Td ({t}) Tj ET ");
        foreach (var (number, title, note) in sheets)
        {
            // A 36 x 24 in sheet is 2592 x 1728 points. The title block texts sit at x 2220 near
            // the bottom, and a note is drawn only when it is not empty.
            var content = "36 36 2520 1656 re S " + Text("SHEET TITLE", 2220, 240, 9) + Text(title, 2220, 215, 16)
                + Text("SHEET NO.", 2220, 150, 9) + Text(number, 2220, 80, 48) + (note.Length > 0 ? Text(note, 400, 800, 14) : "");
            // Before the page is added, the list holds 3 + 2i objects, so objects.Count + 2 is 5 +
            // 2i. For the first sheet that is 5, which is the content stream added next.
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 2592 1728] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count + 2} 0 R >>");
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }
        return TestPdf.Write(objects);
    }
}
