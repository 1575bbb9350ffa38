/*
 * Exercises ListFilter, a set of static helpers over ListArrangement records. It builds the menu
 * choices from the status profile and the rows, and its toggles return a new arrangement, so each
 * result must be reassigned. Passes keeps a row only when it meets every filter that is on. The
 * button's count and title and the caption's total come from the same arrangement.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Allelin;
using Xunit;

namespace Allelin.Tests.Markups;

// The Markups List's filter menu: choices, toggles, the count on the button and the rows kept.
public class ListFilterTests
{
    /// <summary>
    /// Sheet, layer, measurement and photos go into Values; Rfi is set only when rfi is true and is
    /// null otherwise.
    /// </summary>
    static MarkupRow Row(string id, string status = "", string author = "", string sheet = "", string layer = "",
        string measure = "", int photos = 0, bool rfi = false, int page = 0) => new()
    {
        Id = id,
        Page = page,
        Status = status,
        Author = author,
        Rfi = rfi ? new RfiFields("rfi", "1", "", "", "", "") : null,
        Values = new Dictionary<string, JsonNode?>
        {
            ["sheet"] = sheet, ["layer"] = layer, ["measurement"] = measure, ["photos"] = photos,
        },
    };

    /// <summary>
    /// Row a has a measurement, b has photos and a lowercase status, c has an RFI and the Doors
    /// layer, and d is blank on page index 2.
    /// </summary>
    static readonly List<MarkupRow> Rows =
    [
        Row("a", "Open", "Ann", "A-101", "Walls", measure: "12'-0\"", page: 0),
        Row("b", "closed", "Bob", "A-102", "", photos: 2, page: 1),
        Row("c", "Accepted", "Ann", "A-101", "Doors", rfi: true, page: 0),
        Row("d", "", "", "", "", page: 2),
    ];

    static string[] Ids(IEnumerable<MarkupRow> rows) => rows.Select(r => r.Id).ToArray();

    static IEnumerable<MarkupRow> Kept(ListArrangement a) => Rows.Where(r => ListFilter.Passes(r, a));

    [Fact]
    public void Choices_come_from_the_profile_then_the_markups()
    {
        // Statuses: the profile's first (case-insensitive), then others in name order.
        Assert.Equal(["Open", "Closed", "Accepted"], ListFilter.StatusChoices(["Open", "Closed"], Rows));
        // Authors come from the rows, each once, and the blank author of row d is left out.
        Assert.Equal(["Ann", "Bob"], ListFilter.AuthorChoices(Rows));
        // Sheets in sheet order; a row without a label stands by its page number.
        Assert.Equal(["A-101", "A-102", "3"], ListFilter.SheetChoices(Rows));
        // Layers are in name order, and blank layers are left out.
        Assert.Equal(["Doors", "Walls"], ListFilter.LayerChoices(Rows));
    }

    [Fact]
    public void Toggles_add_and_remove_a_choice()
    {
        var a = new ListArrangement();
        // The third argument of Has turns on case-insensitive matching: "open" matches "OPEN" only
        // when it is true.
        a = ListFilter.ToggleStatus(a, "open");
        Assert.True(ListFilter.Has(a.Statuses, "OPEN", true));
        Assert.False(ListFilter.Has(a.Statuses, "OPEN", false));
        // Toggling "Open" removes the entry stored as "open", so removal also ignores case.
        a = ListFilter.ToggleStatus(a, "Open");
        Assert.Empty(a.Statuses);

        // Authors keep the order in which they were toggled on.
        a = ListFilter.ToggleAuthor(ListFilter.ToggleAuthor(a, "Ann"), "Bob");
        Assert.Equal(["Ann", "Bob"], a.Authors);
        // WithAuthor with true adds no duplicate of an author already there; with false it removes
        // that author.
        Assert.True(ListFilter.WithAuthor(a, "Ann", true).Authors.SequenceEqual(a.Authors));
        Assert.Equal(["Bob"], ListFilter.WithAuthor(a, "Ann", false).Authors);

        Assert.True(ListFilter.ToggleMeasurements(a).MeasurementsOnly);
        Assert.True(ListFilter.TogglePhotos(a).PhotosOnly);
        Assert.True(ListFilter.ToggleRfi(a).RfiOnly);
    }

    [Fact]
    public void This_sheet_means_exactly_one_sheet()
    {
        // OnlySheet leaves a single label, and IsThisSheet holds only while that label is the one
        // entry.
        var a = ListFilter.OnlySheet(new ListArrangement(), "A-101");
        Assert.True(ListFilter.IsThisSheet(a, "A-101"));
        Assert.False(ListFilter.IsThisSheet(a, "A-102"));
        Assert.False(ListFilter.IsThisSheet(ListFilter.ToggleSheet(a, "A-102"), "A-101"));
        // EverySheet empties the sheet list.
        Assert.Empty(ListFilter.EverySheet(a).Sheets);
        // No label: every sheet.
        Assert.Empty(ListFilter.OnlySheet(a, "").Sheets);
    }

    [Fact]
    public void Rows_pass_every_filter_that_is_on()
    {
        var none = new ListArrangement();
        // The default arrangement has no row filters and keeps all four rows.
        Assert.False(none.HasRowFilters);
        Assert.Equal(["a", "b", "c", "d"], Ids(Kept(none)));

        // Status matching ignores case: "OPEN" keeps a and "Closed" keeps b.
        Assert.Equal(["a", "b"], Ids(Kept(none with { Statuses = ["OPEN", "Closed"] })));
        Assert.Equal(["a", "c"], Ids(Kept(none with { Authors = ["Ann"] })));
        // Row d has no sheet label and stands as "3", which is its page index 2 plus one.
        Assert.Equal(["d"], Ids(Kept(none with { Sheets = ["3"] })));
        Assert.Equal(["c"], Ids(Kept(none with { Layers = ["Doors"] })));
        // Each flag keeps only its own row: a non-empty measurement, a photo count above zero, or
        // an attached RFI.
        Assert.Equal(["a"], Ids(Kept(none with { MeasurementsOnly = true })));
        Assert.Equal(["b"], Ids(Kept(none with { PhotosOnly = true })));
        Assert.Equal(["c"], Ids(Kept(none with { RfiOnly = true })));
        // Filters combine.
        Assert.Equal(["c"], Ids(Kept(none with { Authors = ["Ann"], Sheets = ["A-101"], Layers = ["Doors"] })));
    }

    [Fact]
    public void The_button_counts_each_filter_once_and_clearing_keeps_the_arrangement()
    {
        var a = new ListArrangement { Statuses = ["Open", "Closed"], Authors = ["Ann"], PhotosOnly = true, Sort = "author", Filter = "door" };
        // Two statuses still count as one filter, so statuses, authors and photos give 3. With
        // true the count is 4.
        Assert.Equal(3, ListFilter.Count(a, false));
        Assert.Equal(4, ListFilter.Count(a, true));
        // The count is shown in parentheses only when it is not zero.
        Assert.Equal("Filter (3)", ListFilter.Title(3));
        Assert.Equal("Filter", ListFilter.Title(0));

        // Cleared removes the row filters but keeps Sort and the text Filter.
        var cleared = ListFilter.Cleared(a);
        Assert.Equal(0, ListFilter.Count(cleared, false));
        Assert.Equal("author", cleared.Sort);
        Assert.Equal("door", cleared.Filter);

        // The caption's "of" counts every markup while rows are filtered out.
        Assert.Equal(10, ListFilter.Total(10, 4, a));
        // With no row filters the total is just the shown count, 4.
        Assert.Equal(4, ListFilter.Total(10, 4, cleared));
    }

    [Fact]
    public void Arrangements_compare_by_what_they_hold()
    {
        var a = new ListArrangement { Authors = ["Ann"], Columns = [new ListViewColumn("subject", 150)] };
        var b = new ListArrangement { Authors = ["Ann"], Columns = [new ListViewColumn("subject", 150)] };
        // Same compares contents, so two arrangements built separately with equal lists and
        // columns match.
        Assert.True(a.Same(b));
        Assert.False(a.Same(b with { Authors = ["Bob"] }));
        // The JSON round-trip keeps the arrangement; text that is not JSON gives null.
        var back = ListArrangement.FromJson(a.ToJson());
        Assert.True(a.Same(back));
        Assert.Null(ListArrangement.FromJson("not json"));
    }
}
