using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Allelin.Tests.WebKitTests;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>The viewer page's search in the Linux program's web view: text found on the sheets of the
/// open file and across a set, and a symbol boxed on a sheet found again, counted and marked.</summary>
public class SearchPageTests
{
    [Fact]
    public Task FindsTextInTheFileAndAcrossTheSetAndKeepsTheOtherFilesIndex() => Gui.Run(async () =>
    {
        using var doc = await ViewerDoc.OpenAsync(Pdf([["DOOR HARDWARE", "EXIT"], ["SEE DOOR SCHEDULE", "INDOOR UNIT"]]), "a.pdf");
        var (folder, open, openUrl) = (doc.Folder, doc.Path, doc.Url);
        var other = doc.Write("b.pdf", Pdf([["DOOR 12"]]));
        var otherUrl = doc.Serve(other);
        var options = new SearchOptions(WholeWord: true);
        await doc.Run(Js.Statement("search", "door", options.ToJson(SearchMode.Text)));
        var search = new SearchState();
        search.Begin("door", options, SearchScope.File);
        Assert.True(search.Accept(PageMessage.SearchResults(await doc.WaitForAsync("searchResults")), open, "a.pdf"));
        Assert.Equal([0, 1], search.Hits.Select(h => h.Page));
        Assert.Equal(("SEE ", "DOOR", " SCHEDULE"), SearchText.Split(search.Hits[1]));

        await doc.Run(Js.Call("goToHit", search.Hits[1].ToJson()));
        Assert.Equal(1, PageMessage.Page(await doc.WaitForAsync("page")).Index);

        // The whole set: the other file is read, its index handed to the program to keep.
        var set = new[] { new SetFile(open, "a", folder.FullName), new SetFile(other, "b", folder.FullName) };
        var cache = Path.Combine(folder.FullName, "cache");
        var urls = new Dictionary<string, string> { [open] = openUrl, [other] = otherUrl };
        var memory = new TextIndexMemory();
        async Task<(List<SearchBatch>, SearchIndexMessage?, SearchProgressMessage?)> SetAsync(string body = "return await window.allelin.searchSet(files, q, o, openKey)")
        {
            var (files, _, _) = TextIndexCache.Files(set, folder.FullName, open, f => urls[f.Path], memory, _ => "v1", cache);
            var (batches, index, progress) = (new List<SearchBatch>(), (SearchIndexMessage?)null, (SearchProgressMessage?)null);
            await doc.ValueAsync( body,
                SearchScripts.SetArgs(files, "door", options, open, SearchMode.Text), m =>
                {
                    if (PageMessage.Type(m) == "searchIndex") index = SearchIndexMessage.Parse(m);
                    else if (PageMessage.Type(m) == "searchResults") batches.Add(PageMessage.SearchResults(m));
                    else if (PageMessage.Type(m) == "searchProgress") progress = SearchProgressMessage.Parse(m);
                });
            return (batches, index, progress);
        }
        var (first, kept, done) = await SetAsync();
        Assert.Equal([(open, 2), (other, 1)], first.Select(b => (b.Key, b.Hits.Count)));
        Assert.True(kept is { Valid: true, Stamp: "v1" } && kept.Key == other);
        Assert.Equal((2, 2, true), (done!.Done, done.Total, done.Finished));

        // Forgotten by the page and gone from its address, the file is searched in the index kept.
        TextIndexCache.Write(kept!.Key, kept.Stamp, kept.Index, cache);
        await doc.Run(SearchScripts.ForgetScript(other));
        DocumentScheme.Unregister(otherUrl);
        var (again, none, _) = await SetAsync();
        Assert.Equal(["DOOR 12"], again[1].Hits.Select(h => h.Text));
        Assert.Null(none);

        // A run cancelled tells no end: the program's next search of the same words isn't stopped by it.
        var (_, _, last) = await SetAsync("const run = window.allelin.searchSet(files, q, o, openKey); window.allelin.cancelSearch(); return await run");
        Assert.False(last!.Cancelled || last.Finished);
    });

    [Fact]
    public Task FindsABoxedSymbolOnEverySheetAndCountsAndMarksIt() => Gui.Run(async () =>
    {
        using var doc = await ViewerDoc.OpenAsync(Pdf([], [[(200, 400), (600, 400), (900, 200)], [(500, 500)]]), "valves.pdf");
        var options = new VisualSearchOptions(0.8, false, false, true);
        JsonElement? picked = null;
        var pick = doc.ValueAsync( "return await window.allelin.visualSearch.pick(o)", VisualSearch.PickArgs(options), m => { if (PageMessage.Type(m) == "visualSearchPicked") picked = m.Clone(); });
        // The user drags a box round the first symbol, as the pointer would.
        await doc.Page.Web.EvaluateJavascriptAsync("""
            (() => {
              const v = window.allelin.state.viewport, c = document.getElementById('sheet').getBoundingClientRect();
              const [x0, y0] = v.convertToViewportPoint(185, 445), [x1, y1] = v.convertToViewportPoint(235, 385);
              const fire = (type, x, y) => document.elementFromPoint(c.left + x0 + 1, c.top + y0 + 1)
                .dispatchEvent(new PointerEvent(type, { bubbles: true, clientX: c.left + x, clientY: c.top + y, pointerId: 1 }));
              fire('pointerdown', x0, y0); fire('pointermove', x1, y1); fire('pointerup', x1, y1);
            })(); 0
            """);
        var found = VisualSearch.Result(await pick);
        Assert.Equal("visualSearchPicked", PageMessage.Type(picked!.Value));
        Assert.Equal([0, 0, 0, 1], found!.Hits.Select(h => h.Page));
        Assert.True(found.Hits.All(h => h.IsVisual && h.Raw!["score"]!.GetValue<double>() >= 0.8));
        Assert.Equal(0, VisualSearch.Source(await doc.ValueAsync( "return window.allelin.visualSearch.last()", new JsonObject()))!.Value.Item1);

        await doc.ValueAsync( "return window.allelin.visualSearch.placeCounts(h, null)", VisualSearch.HitsArgs(found.Hits));
        await doc.ValueAsync( "return window.allelin.visualSearch.markForRedaction(h, null)", VisualSearch.HitsArgs(found.Hits));
        var model = await doc.ModelAsync();
        Assert.Equal([3, 1], model.Markups.Where(m => Markup.Type(m) == Counts.Type).Select(m => Counts.TotalOf([m])));
        // In the Count tool's look: its dots have a colour to be drawn in.
        Assert.All(model.Markups.Where(m => Markup.Type(m) == Counts.Type), m => Assert.NotNull(Markup.Style(m)["color"]));
        var marks = Redaction.Marks(model.Markups);
        Assert.Equal((4, 2), (marks.Count, Redaction.SheetCount(marks)));
    });

    /// <summary>A drawing of 17 x 11 in sheets, each with its lines of text (Helvetica) down its top left,
    /// and a valve symbol (a bow tie with a stem) at each point given for it.</summary>
    private static byte[] Pdf(string[][] lines, (int X, int Y)[][]? symbols = null)
    {
        var sheets = Enumerable.Range(0, Math.Max(lines.Length, symbols?.Length ?? 0)).Select(i => lines.ElementAtOrDefault(i) ?? []).ToList();
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", sheets.Select((_, i) => $"{4 + 2 * i} 0 R"))}] /Count {sheets.Count} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
        for (var i = 0; i < sheets.Count; i++)
        {
            var content = new StringBuilder("36 36 1152 720 re S 150 150 m 190 190 l S ");
            foreach (var (line, k) in sheets[i].Select((l, k) => (l, k)))
                content.Append(CultureInfo.InvariantCulture, $"BT /F1 14 Tf 72 {700 - 24 * k} Td ({line}) Tj ET ");
            foreach (var (x, y) in symbols?.ElementAtOrDefault(i) ?? [])
                content.Append(CultureInfo.InvariantCulture, $"{x - 15} {y - 10} m {x + 15} {y + 10} l {x + 15} {y - 10} l {x - 15} {y + 10} l h S {x} {y} m {x} {y + 30} l {x + 12} {y + 30} l S ");
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 1224 792] /Resources << /Font << /F1 3 0 R >> >> /Contents {5 + 2 * i} 0 R >>");
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }
        return TestPdf.Write(objects);
    }
}
