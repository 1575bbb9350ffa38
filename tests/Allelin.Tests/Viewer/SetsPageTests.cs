using System.Globalization;
using System.Text;
using System.Text.Json;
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
    private const string Post = "window.webkit.messageHandlers.allelin.postMessage";

    [Fact]
    public Task RunsOverTheSetsFilesSavingTheChangedOnesAndSummingThemUp() => Gui.Run(async () =>
    {
        using var s = await Session.OpenAsync(("a.pdf", [("A-101", "FLOOR PLAN", "")]), ("b.pdf", [("A-201", "ELEVATIONS", "")]));
        await s.MarkAsync(("m1", "rect", 0, ""));
        var files = s.Files();
        var progress = new SetProgressModel(SetOp.Status, files.Count);
        var read = BatchResult.Parse(await s.CallAsync("return await window.allelin.batch.runAll(files, 'markups', {}, { save: 'never' })", Run(files)), out _);
        Assert.Equal([1, 0], read.Select(r => SetFileModel.From(r.Key, r.File, "", r).Model.Markups.Count));

        var status = files.Select((f, i) => SetBatch.StatusFile(f, i == 0 ? ["m1"] : [])).ToList();
        var run = BatchResult.Parse(await s.CallAsync("return await window.allelin.batch.runAll(files, 'setStatus', args, { save: 'changed' })",
            Run(status, SetBatch.StatusArgs("Accepted")), m => { if (PageMessage.Type(m) == "batchProgress") progress.Apply(BatchProgressMessage.Parse(m)); }), out _);
        Assert.Equal([true, false], run.Select(r => r.Saved));
        Assert.Equal("Finishing…", progress.Label);
        var after = JsonNode.Parse((await s.CallAsync("return JSON.stringify(keys.map(function (k) { return window.allelin.batch.entry(k); }))",
            new() { ["keys"] = new JsonArray(s.Paths[0]) })).GetString()!)!.AsArray();
        Assert.Equal("Accepted", PageTools.Str(SetSaveLog.Ops(DocumentModel.Empty, after[0], "Ann", DateTimeOffset.UtcNow)[0]["markup"]?["status"]));
        await s.OpenFileAsync(s.Paths[0]);
        Assert.Equal("Accepted", Markup.Status(DocumentModel.Parse((await s.Page.Web.EvaluateJavascriptAsync("window.allelin.getModel()")).ToString()!).Markups[0]));

        var summary = Path.Combine(s.Folder, "set summary.pdf");
        var done = await s.CallAsync("""
            window.allelin.batch.beginSummary();
            const results = JSON.parse(await window.allelin.batch.runAll(files, "summary", args, { save: "never" }));
            const bytes = await window.allelin.batch.finishSummary(args.target, { title: args.setName });
            return JSON.stringify({ results: results, bytes: bytes });
            """, Run(files, SetBatch.SummaryArgs(s.Export(summary), "set")));
        BatchResult.Parse(done, out var extra);
        Assert.Equal(new FileInfo(summary).Length, (long)Styles.Number(extra["bytes"])!);
        var flat = Path.Combine(s.Folder, "flat a.pdf");
        await s.CallAsync("return await window.allelin.batch.runAll(files, 'flatten', args, { save: 'never' })", Run([SetBatch.FlattenFile(files[0], s.Export(flat))]));
        Assert.Equal((1, 0), (await s.OpenFileAsync(flat), DocumentModel.Parse((await s.Page.Web.EvaluateJavascriptAsync("window.allelin.getModel()")).ToString()!).Markups.Count));
        Assert.Contains("a.pdf · 1 markup Sheet Markup Author Date Status Layer Comment 1 Rectangle Ann", await s.TextAsync(summary, 0));
    });

    [Fact]
    public Task WritesTheTransmittalCheckedAgainstTheIndex() => Gui.Run(async () =>
    {
        using var s = await Session.OpenAsync(("a.pdf", [("A-101", "FLOOR PLAN", ""), ("A-102", "ROOF PLAN", "")]));
        await s.CallAsync("return await window.allelin.batch.runAll(files, 'markups', {}, { save: 'never' })", Run(s.Files()));
        var target = Path.Combine(s.Folder, "transmittal.pdf");
        var index = new JsonArray(new JsonObject { ["number"] = "A-101", ["title"] = "FLOOR PLAN", ["rev"] = "2" }, new JsonObject { ["number"] = "A-501", ["title"] = "DETAILS", ["rev"] = "" });
        var sheets = new[] { new IndexSheet(s.Paths[0], "a.pdf", 0, "", ""), new IndexSheet(s.Paths[0], "a.pdf", 1, "", "") };
        var bytes = await s.CallAsync("return await window.allelin.batch.transmittal(url, options)",
            TransmittalBatch.Args(s.Export(target), TransmittalBatch.Options(s.Folder, "2026-05-01", sheets, index)));
        Assert.Equal(new FileInfo(target).Length, bytes.GetInt64());
        var text = await s.TextAsync(target, 0);
        Assert.Contains("A-102 ROOF PLAN", text);
        Assert.Contains("Not in the index", text);
        Assert.Contains("A-501 DETAILS", text);
    });

    [Fact]
    public Task ChecksTheSetAndExportsTheReport() => Gui.Run(async () =>
    {
        using var s = await Session.OpenAsync(("a.pdf", [("A-101", "FLOOR PLAN", "SEE A-301"), ("A-103", "ROOF PLAN", "")]), ("b.pdf", [("A-101", "FLOOR PLAN", "")]));
        var run = await s.CallAsync("return await window.allelin.batch.checkSet(files, args);", Run(s.Files(), SetCheck.SetArgs([], null)));
        BatchResult.Parse(run, out var extra);
        var report = SetCheck.Parse(extra);
        var found = report.Findings.Where(f => f.IsError || f.Check == "gap").Select(f => (f.Check, f.File, f.Sheet)).ToList();
        Assert.Equal([("ref", "a.pdf", "A-101"), ("duplicate", "b.pdf", "A-101"), ("gap", "a.pdf", "A-103")], found);
        Assert.Equal((2, 3), (report.Files, report.Sheets));
        Assert.NotNull(extra["issue"]?["last"]);

        var one = SetCheck.Parse(await s.CallAsync("return await window.allelin.setCheck.run(o);", SetCheck.RunArgs(null)));
        var gap = one.Findings.Single(f => f.Check == "gap");
        await s.CallAsync("return window.allelin.setCheck.setIgnored(keys, on);", SetCheck.IgnoreArgs([gap.Key], true));
        Assert.True(SetCheck.Parse(await s.CallAsync("return await window.allelin.setCheck.run(o);", SetCheck.RunArgs(null))).Findings.Single(f => f.Check == "gap").Ignored);
        var csv = Path.Combine(s.Folder, "check.csv");
        var answer = await s.CallAsync("return await window.allelin.setCheck.export(o);", SetCheck.ExportArgs("csv", report, "Set check", "set", DateTimeOffset.Now));
        Assert.True(SetCheck.WriteExport("csv", answer, csv, out var error), error);
        Assert.Contains("Error,a.pdf,A-101 FLOOR PLAN,Sheet reference", File.ReadAllText(csv));
    });

    [Fact]
    public Task IssuesABulletinOfTheCloudsWithTheRevisionOnTheSheets() => Gui.Run(async () =>
    {
        using var s = await Session.OpenAsync(("a.pdf", [("A-101", "FLOOR PLAN", ""), ("A-102", "ROOF PLAN", "")]));
        await s.MarkAsync(("c1", "revcloud", 1, "Door moved"));
        var candidates = IssueBulletin.ParseCandidates(await s.CallAsync("return await window.allelin.bulletin.candidates(o);", IssueBulletin.CandidatesArgs()));
        Assert.Equal([("c1", "A-102", "2")], candidates.Changes.Select(c => (c.Id, c.Sheet, c.Number)));
        Assert.Equal(("2", "1"), (candidates.Current, candidates.Next));

        var target = Path.Combine(s.Folder, "Bulletin 1.pdf");
        DocumentScheme.SetExportTarget(s.Url, target);
        var request = new BulletinRequest(IssueBulletin.InitialPicks(candidates), "Bulletin", candidates.Next, "2026-05-01", "Doors", "Tower",
            "Owner", "Ann", "", candidates.Letter, true, true, true);
        var written = IssueBulletin.ParseResult(await s.CallAsync("return await window.allelin.bulletin.issue(o);", IssueBulletin.IssueArgs(request, null)))!;
        Assert.Equal(("Bulletin 1", "2", 1, 1, true), (written.Name, written.Revision, written.Sheets, written.Changes, written.Added));
        Assert.Equal(written.Pages, await s.OpenFileAsync(target));
        Assert.Contains("A-102 ROOF PLAN 2 Doors", await s.TextAsync(target, 0));
        Assert.Contains("A-102", await s.TextAsync(target, written.Pages - 1));
    });

    [Fact]
    public Task ReviewsTheSheetsSignsThemOffAndRecordsTheIssue() => Gui.Run(async () =>
    {
        using var s = await Session.OpenAsync(("a.pdf", [("A-101", "FLOOR PLAN", "1/4\" = 1'-0\""), ("A-102", "ROOF PLAN", "1/4\" = 1'-0\"")]));
        await s.MarkAsync(("m1", "text", 1, "Check the roof"));
        await s.CallAsync("return await window.allelin.setCheck.run(o);", SetCheck.RunArgs(null));
        var review = IssueReview.Parse(await s.CallAsync("return window.allelin.issue.review(o);", IssueReview.ReviewArgs(null)));
        Assert.Equal([("A-101", true, 0), ("A-102", false, 1)], review.Rows.Select(r => (r.Sheet, r.Ready, r.Open)));
        var signed = IssueReview.Parse(await s.CallAsync("return window.allelin.issue.signOff(o);", IssueReview.SignOffArgs([review.Rows[0].Key], true, "Ann", null)));
        Assert.Equal([true, false], signed.Rows.Select(r => r.SignedOff));
        var recorded = IssueReview.Parse(await s.CallAsync("return window.allelin.issue.record(o);", IssueReview.RecordArgs("Issue 1", "2026-05-01", null)));
        Assert.Equal(("Issue 1", false), (recorded.BaselineName, recorded.Rows[0].SignedOff));

        var target = Path.Combine(s.Folder, "review.pdf");
        DocumentScheme.SetExportTarget(s.Url, target);
        Assert.NotNull(IssueBulletin.Object(await s.CallAsync("return await window.allelin.issue.export(o);", IssueReview.ExportArgs("Issue review", "Tower", DateTimeOffset.Now, null))));
        Assert.Contains("Last issue: Issue 1, 2026-05-01", await s.TextAsync(target, 0));
    });

    [Fact]
    public Task SendsTheClientOnlyTheMarkupsChosen() => Gui.Run(async () =>
    {
        using var s = await Session.OpenAsync(("a.pdf", [("A-101", "FLOOR PLAN", "")]));
        await s.MarkAsync(("m1", "rect", 0, "Ours only"), ("m2", "text", 0, "For the client"));
        await s.Page.Web.EvaluateJavascriptAsync("window.allelin.model.update('m1', m => { m.layer = 'Internal'; }); 0");
        var summary = ClientCopySummary.Parse(await s.CallAsync(ClientCopyPage.SummaryBody, new JsonObject()));
        Assert.Equal([("Internal", 1)], summary.Layers.Select(l => (l.Name, l.Count)));
        var options = new ClientCopyOptions(Authors: false, ExcludeLayers: ["Internal"]);
        Assert.Equal("1 of 2 markups go to the client.", summary.CountLine(options));

        var target = Path.Combine(s.Folder, ClientCopyText.FileName(s.Paths[0]));
        DocumentScheme.SetExportTarget(s.Url, target);
        var calls = new PageCalls();
        var (id, answer) = calls.Begin();
        await s.Page.Web.EvaluateJavascriptAsync(SyncScripts.Async(id, ClientCopyPage.ExportBody, ClientCopyPage.ExportArgs(options), Post));
        var exported = await s.WaitForAsync("exported");
        Assert.True(ClientCopyPage.IsClientExport(exported));
        Assert.Equal((1, 1, false), ClientCopyPage.Report(exported));
        await s.OpenFileAsync(target);
        var copy = DocumentModel.Parse((await s.Page.Web.EvaluateJavascriptAsync("window.allelin.getModel()")).ToString()!);
        Assert.Equal([("m2", "")], copy.Markups.Select(m => (Markup.Id(m), Markup.Author(m))));
    });

    [Fact]
    public Task LaysTracePaperOverASheetDrawsOnItAndMergesItDown() => Gui.Run(async () =>
    {
        using var s = await Session.OpenAsync(("a.pdf", [("A-101", "FLOOR PLAN", ""), ("A-102", "ROOF PLAN", "")]));
        await s.Page.Web.EvaluateJavascriptAsync(TracePaper.Add());
        var state = await s.TraceAsync(t => t.Active != null);
        var sheet = state.ActiveSheet!;
        Assert.Equal(("Trace 1", true, sheet.Id), (sheet.Name, sheet.IsYellow, state.DrawingOnSheet?.Id));
        await s.Page.Web.EvaluateJavascriptAsync("const m = window.allelin.model; m.put(m.make('pen', 0, { points: [[200, 300], [400, 500]] })); 0");
        await s.Page.Web.EvaluateJavascriptAsync(TracePaper.SetTint(sheet.Id, "white") + "\n" + TracePaper.Add());
        state = await s.TraceAsync(t => t.Sheets.Count == 2 && t.Active != sheet.Id);
        Assert.Equal([("Trace 2", 0), ("Trace 1", 1)], state.Sheets.Select(t => (t.Name, t.Markups)));
        Assert.True(state.Sheets[1].IsWhite);

        var top = state.ActiveSheet!.Id;
        var text = (await s.CallAsync(TraceSheets.CopySheetBody, TraceSheets.IdArgs(sheet.Id))).GetString()!;
        Assert.True(TraceSheets.IsSheetClipboard(text));
        var pasted = TraceSheetResult.Parse(await s.CallAsync(TraceSheets.PasteSheetBody, TraceSheets.PasteArgs(text, TraceSheets.Options([1], false, false))));
        Assert.True(pasted.Ok, pasted.Reason);
        var plan = TraceSheetResult.Parse(await s.CallAsync(TraceSheets.MergePlanBody, TraceSheets.MergeArgs(top, "down")));
        Assert.Equal((true, true, "Trace 1"), (plan.Ok, plan.TintsDiffer, plan.TargetName));
        Assert.True(TraceSheetResult.Parse(await s.CallAsync(TraceSheets.MergeBody, TraceSheets.MergeArgs(top, "down"))).Ok);

        await s.Page.Web.EvaluateJavascriptAsync("window.allelin.save(); 0");
        await s.WaitForAsync("saved");
        var target = Path.Combine(s.Folder, TraceSheets.ExportName(s.Paths[0], "Trace 1"));
        DocumentScheme.SetExportTarget(s.Url, target);
        await s.CallAsync(TraceSheets.ExportBody, TraceSheets.ExportArgs(sheet.Id, false));
        Assert.Equal(1, await s.OpenFileAsync(target));
        await s.OpenFileAsync(s.Paths[0]);
        await s.Page.Web.EvaluateJavascriptAsync("window.allelin.goTo(1); 0");
        Assert.Equal([("Trace 1 (2)", 1)], (await s.TraceAsync(t => t.Page == 1)).Sheets.Select(t => (t.Name, t.Markups)));
    });

    private static JsonObject Run(IEnumerable<JsonObject> files, JsonObject? args = null)
        => new() { ["files"] = SetBatch.FilesArg(files), ["args"] = args ?? new JsonObject() };

    /// <summary>A set's files in a folder of their own, the first open in the page as the program opens it.</summary>
    private sealed class Session : IDisposable
    {
        private readonly List<string> _urls = [];
        public readonly string Folder = Directory.CreateTempSubdirectory("allelin-sets-").FullName;
        public readonly List<string> Paths = [];
        public readonly Page Page = new();
        public string Url = "";

        public static async Task<Session> OpenAsync(params (string Name, (string Number, string Title, string Note)[] Sheets)[] files)
        {
            var s = new Session();
            foreach (var (name, sheets) in files)
            {
                s.Paths.Add(Path.Combine(s.Folder, name));
                File.WriteAllBytes(s.Paths[^1], Pdf(sheets));
            }
            s.Page.Web.LoadUri(ResourceScheme.ViewerUrl);
            await s.WaitForAsync("ready");
            await s.OpenFileAsync(s.Paths[0]);
            return s;
        }

        public string Register(string file)
        {
            var url = DocumentScheme.Register(file);
            _urls.Add(url);
            return url;
        }

        public string Export(string file)
        {
            var url = Register(file);
            DocumentScheme.SetExportTarget(url, file, false);
            return url;
        }

        public List<JsonObject> Files() => Paths.Select(p => SetBatch.FileArg(Register(p), p)).ToList();

        /// <summary>Markups on the open document ({ id, type, sheet, words }), saved into it.</summary>
        public async Task MarkAsync(params (string Id, string Type, int Sheet, string Words)[] marks)
        {
            var at = DateTimeOffset.UtcNow;
            var ops = new JsonArray([.. marks.Select(m =>
            {
                var markup = new JsonObject
                {
                    ["id"] = m.Id, ["type"] = m.Type, ["page"] = m.Sheet, ["author"] = "Ann", ["contents"] = m.Words,
                    ["geometry"] = m.Type == "pen" ? new JsonObject { ["points"] = new JsonArray(new JsonArray(200, 300), new JsonArray(400, 500)) }
                        : new JsonObject { ["rect"] = new JsonArray(300, 300, 500, 400) },
                };
                if (m.Type == "revcloud") markup["revision"] = new JsonObject { ["number"] = "2", ["description"] = "Doors" };
                return (JsonNode)Markup.Put(markup, at);
            })]);
            await Page.Web.EvaluateJavascriptAsync(Js.Statement("applyEdits", ops) + " 0");
            await Page.Web.EvaluateJavascriptAsync("window.allelin.save(); 0");
            Assert.Equal("saved", PageMessage.Type(await WaitForAsync("saved", "saveFailed")));
        }

        /// <summary>Opens a file in the page; answers its sheet count.</summary>
        public async Task<int> OpenFileAsync(string file)
        {
            Url = Register(file);
            await Page.Web.EvaluateJavascriptAsync($"window.allelin.setDocumentName({JsonSerializer.Serialize(Path.GetFileName(file))}); window.allelin.open({JsonSerializer.Serialize(Url)}); 0");
            var shown = await WaitForAsync("page", "openFailed");
            Assert.Equal("page", PageMessage.Type(shown));
            return PageMessage.Page(shown).Count;
        }

        /// <summary>The words on a sheet of a file, as pdf.js reads them.</summary>
        public async Task<string> TextAsync(string file, int sheet) => (await CallAsync("""
            const bytes = new Uint8Array(await (await fetch(url)).arrayBuffer());
            const doc = await pdfjsLib.getDocument({ data: bytes }).promise;
            return (await (await doc.getPage(i + 1)).getTextContent()).items.map(t => t.str).filter(t => t.trim()).join(' ');
            """.Replace("pdfjsLib", "(await import('./vendor/pdfjs/build/pdf.mjs'))"), new JsonObject { ["url"] = Register(file), ["i"] = sheet })).GetString()!;

        /// <summary>A page call as the program's PageAsync makes it, its answer read by PageCalls;
        /// the messages on the way handed to <paramref name="seen"/>.</summary>
        public async Task<JsonElement> CallAsync(string body, JsonObject args, Action<JsonElement>? seen = null)
        {
            var calls = new PageCalls();
            var (id, answer) = calls.Begin();
            await Page.Web.EvaluateJavascriptAsync(SyncScripts.Async(id, body, args, Post));
            for (var m = await WaitForAsync(); !(PageMessage.Type(m) == "shellAsync" && calls.Complete(m)); m = await WaitForAsync())
                seen?.Invoke(m);
            var result = await answer;
            Assert.True(result.Ok, result.Error);
            return result.Value;
        }

        /// <summary>The first trace state the page reports that `wanted` takes.</summary>
        public async Task<TraceState> TraceAsync(Func<TraceState, bool> wanted)
        {
            for (var state = TraceState.Parse(await WaitForAsync("trace")); ; state = TraceState.Parse(await WaitForAsync("trace")))
                if (wanted(state)) return state;
        }

        public async Task<JsonElement> WaitForAsync(params string[] types)
        {
            while (true)
            {
                var message = JsonDocument.Parse(await Page.NextAsync()).RootElement;
                if (types.Length == 0 || types.Contains(PageMessage.Type(message))) return message;
            }
        }

        public void Dispose()
        {
            Page.Dispose();
            foreach (var url in _urls) DocumentScheme.Unregister(url);
            Directory.Delete(Folder, true);
        }

        /// <summary>Sheets of 36 x 24 in, each with its number and title in the title block and a note.</summary>
        private static byte[] Pdf((string Number, string Title, string Note)[] sheets)
        {
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>",
                $"<< /Type /Pages /Kids [{string.Join(" ", sheets.Select((_, i) => $"{4 + 2 * i} 0 R"))}] /Count {sheets.Length} >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            string Text(string t, int x, int y, int size) => FormattableString.Invariant($"BT /F1 {size} Tf {x} {y} Td ({t}) Tj ET ");
            foreach (var (number, title, note) in sheets)
            {
                var content = "36 36 2520 1656 re S " + Text("SHEET TITLE", 2220, 240, 9) + Text(title, 2220, 215, 16)
                    + Text("SHEET NO.", 2220, 150, 9) + Text(number, 2220, 80, 48) + (note.Length > 0 ? Text(note, 400, 800, 14) : "");
                objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 2592 1728] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count + 2} 0 R >>");
                objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
            }
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            foreach (var o in objects)
            {
                offsets.Add(pdf.Length);
                pdf.Append(CultureInfo.InvariantCulture, $"{offsets.Count} 0 obj\n{o}\nendobj\n");
            }
            var xref = pdf.Length;
            pdf.Append(CultureInfo.InvariantCulture, $"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets) pdf.Append(CultureInfo.InvariantCulture, $"{offset:D10} 00000 n \n");
            pdf.Append(CultureInfo.InvariantCulture, $"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
