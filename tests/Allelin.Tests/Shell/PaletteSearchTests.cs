/*
 * Tests of the command palette's search run over a fixed nine-entry catalog. PaletteSearch.Run
 * takes the entries, the query and a list of recently run ids, and returns a PaletteResult. That
 * result holds caption rows and entry rows, the first selectable row, a count text, a scope name
 * and a Step method for moving the selection.
 */
using Allelin;
using Xunit;

namespace Allelin.Tests.Shell;

// The Command Palette (Ctrl+K): which entries a search finds, in which sections and order.
public class PaletteSearchTests
{
    /// <summary>
    /// Builds an entry whose action does nothing, so these tests check only matching and ordering;
    /// the path defaults to empty.
    /// </summary>
    static PaletteEntry E(PaletteKind kind, string id, string title, string path = "") => new(kind, id, title, path, () => { });

    /// <summary>
    /// The catalog covers four kinds: menu commands, a tool, sheets and a markup. The two sheet
    /// entries get a Sheet index through a record `with`.
    /// </summary>
    static readonly PaletteEntry[] Catalog =
    [
        E(PaletteKind.Menu, "file.save", "Save", "File"),
        E(PaletteKind.Menu, "file.saveAs", "Save As…", "File"),
        E(PaletteKind.Menu, "view.sheets", "Show Sheets", "View"),
        E(PaletteKind.Menu, "doc.stamp", "Stamp Sheets", "Document"),
        E(PaletteKind.Menu, "help.about", "About Allelin PDF", "Help"),
        E(PaletteKind.Tool, "tool.pen", "Pen", "Tool"),
        E(PaletteKind.Sheet, "sheet.0", "A-101 Site Plan", "Sheet 1") with { Sheet = 0 },
        E(PaletteKind.Sheet, "sheet.1", "A-201 Sections", "Sheet 2") with { Sheet = 1 },
        E(PaletteKind.Markup, "m1", "Cloud: check the sill", "Sheet 2"),
    ];

    /// <summary>
    /// Captions become "# " plus the kind's title, so one array shows both the section breaks and
    /// the entry order.
    /// </summary>
    static string[] Titles(PaletteResult r) => r.Rows.Select(x => x.IsHeader ? "# " + PaletteText.KindTitle(x.Kind) : x.Entry!.Title).ToArray();

    [Fact]
    public void Whole_words_at_a_start_rank_first_and_sections_follow_kind_order()
    {
        // "sheets" is found as a whole word in two menu titles only; the sheet entries' paths read
        // "Sheet 1" and "Sheet 2", which do not contain it.
        var r = PaletteSearch.Run(Catalog, "sheets", []);
        // First is 1 because row 0 is the Commands caption.
        Assert.Equal(new[] { "# Commands", "Show Sheets", "Stamp Sheets" }, Titles(r));
        Assert.Equal(1, r.First);
        Assert.Equal("2 results", r.CountText);

        // With "s", the four titles that start with S come first under the caption.
        var s = PaletteSearch.Run(Catalog, "s", []);
        Assert.Equal(new[] { "Save", "Save As…", "Show Sheets", "Stamp Sheets" }, Titles(s).Skip(1).Take(4));
    }

    [Fact]
    public void Letters_in_order_match_and_light_the_characters_found()
    {
        var r = PaletteSearch.Run(Catalog, "abt", []);
        var row = Assert.Single(r.Rows, x => !x.IsHeader);
        Assert.Equal("About Allelin PDF", row.Entry!.Title);
        // In "About", A is at 0, b at 1 and t at 4, so those are the highlighted indices.
        Assert.Equal(new[] { 0, 1, 4 }, row.Hits);
        // Every word must be found, in the title or the path.
        Assert.Equal("Save As…", Assert.Single(PaletteSearch.Run(Catalog, "file as", []).Rows, x => !x.IsHeader).Entry!.Title);
        // "save" alone matches, but "zebra" matches nothing, so the whole query finds no entry.
        Assert.Equal("No results", PaletteSearch.Run(Catalog, "save zebra", []).CountText);
    }

    [Theory]
    [InlineData(">", "Sheets", new[] { "A-101 Site Plan", "A-201 Sections" })]
    [InlineData("> 201", "Sheets", new[] { "A-201 Sections" })]
    [InlineData("@pen", "Tools", new[] { "Pen" })]
    [InlineData("#sill", "Markups", new[] { "Cloud: check the sill" })]
    public void A_prefix_keeps_one_kind(string query, string scope, string[] titles)
    {
        // The recent "tool.pen" is passed in every case, yet each scoped result still lists only
        // entries of its own kind, with Pen once.
        var r = PaletteSearch.Run(Catalog, query, ["tool.pen"]);
        Assert.Equal(scope, r.Scope);
        Assert.Equal(titles, r.Rows.Where(x => !x.IsHeader).Select(x => x.Entry!.Title));
    }

    [Fact]
    public void Recently_run_commands_lead_once_and_sheets_are_never_remembered()
    {
        // "sheet.0" is dropped because sheets are not remembered, and the unknown "gone" is
        // skipped; the other two keep their recent order.
        var r = PaletteSearch.Run(Catalog, "", ["help.about", "sheet.0", "gone", "file.save"]);
        Assert.Equal(new[] { "# Recently Run", "About Allelin PDF", "Save", "# Commands", "Save As…" }, Titles(r).Take(5));
        // Save leads under Recently Run and is not repeated under Commands, which therefore starts
        // with Save As.
        Assert.Equal(1, r.Rows.Count(x => x.Entry?.Id == "file.save"));
        // Note moves "a" to the front, keeps the rest in order and cuts the list to five, so "f"
        // is dropped from the six inputs.
        Assert.Equal(new List<string> { "a", "b", "c", "d", "e" }, PaletteRecents.Note(["b", "c", "a", "d", "e", "f"], "a"));
    }

    [Fact]
    public void Stepping_skips_captions_and_stops_at_the_ends()
    {
        // With an empty query and no recents, the rows are: 0 Commands caption, 1–5 menu entries,
        // 6 Tools caption, 7 Pen, and then the later sections.
        var r = PaletteSearch.Run(Catalog, "", []);
        Assert.Equal(1, r.First);
        // Stepping up from the first entry stays there rather than landing on caption 0.
        Assert.Equal(1, r.Step(1, -1));
        Assert.Equal(7, r.Step(5, 1));                 // over the Tools caption
        // An overlong step stops at the last row.
        Assert.Equal(r.Rows.Count - 1, r.Step(1, 99));
        // A selection of -1 steps to First.
        Assert.Equal(r.First, r.Step(-1, 1));
        // An empty result has no row to select, so Step gives -1.
        Assert.Equal(-1, new PaletteResult([], -1, null).Step(0, 1));
    }
}
