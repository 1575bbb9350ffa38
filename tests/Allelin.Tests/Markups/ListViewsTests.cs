/*
 * Checks ListViews, which lays a stored list of saved views over three built-ins. Save, Rename,
 * Delete and Reset return new lists, and names match ignoring case after extra spaces are removed.
 * Current picks the view whose arrangement matches the live one. It also checks MarkupsTableState,
 * which holds the table's sort layout and raises Changed only when that layout really changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Allelin;
using Xunit;

namespace Allelin.Tests.Markups;

// The Markups List's saved views: built-ins, saving, renaming, deleting, resetting and matching.
public class ListViewsTests
{
    /// <summary>
    /// An author filter plus an author sort, saved under several names below.
    /// </summary>
    static readonly ListArrangement Mine = new() { Authors = ["Ann"], Sort = "author" };

    [Fact]
    public void Built_ins_come_first_and_can_be_saved_over_and_reset()
    {
        var stored = new List<SavedListView>();
        // With nothing stored, Effective lists the built-ins in this fixed order.
        var names = ListViews.Effective(stored).Select(v => v.Name).ToList();
        Assert.Equal(["All Markups", "Measurements", "RFI Log"], names);
        Assert.True(ListViews.IsBuiltin("rfi log"));

        // Saving over a built-in stores an entry under the built-in's own spelling, which marks it
        // changed, and Find returns that entry for any casing.
        stored = ListViews.Save(stored, "measurements", Mine);
        Assert.Equal("Measurements", stored.Single().Name); // the built-in's spelling
        Assert.True(ListViews.IsChanged(stored, "Measurements"));
        Assert.True(ListViews.Find(stored, "MEASUREMENTS")!.Arrangement.Same(Mine));
        // Reset removes the stored entry, so Find falls back to the built-in Measurements, which
        // has MeasurementsOnly set.
        stored = ListViews.Reset(stored, "Measurements");
        Assert.Empty(stored);
        Assert.True(ListViews.Find(stored, "Measurements")!.Arrangement.MeasurementsOnly);
    }

    [Fact]
    public void Own_views_are_saved_renamed_and_deleted()
    {
        // The name is trimmed and runs of inner spaces shrink to one, so "  My   view " becomes
        // "My view".
        var stored = ListViews.Save([], "  My   view ", Mine);
        Assert.Equal("My view", stored.Single().Name);
        // Saving under another casing of a stored name overwrites it and keeps the first spelling.
        stored = ListViews.Save(stored, "MY VIEW", Mine with { Sort = "date" });
        Assert.Equal("My view", stored.Single().Name);
        Assert.Equal("date", stored.Single().Arrangement.Sort);

        stored = ListViews.Save(stored, "Other", Mine);
        Assert.Null(ListViews.Rename(stored, "My view", "other"));          // taken
        Assert.Null(ListViews.Rename(stored, "My view", "RFI Log"));        // built in
        Assert.Null(ListViews.Rename(stored, "My view", "   "));            // empty
        Assert.Null(ListViews.Rename(stored, "All Markups", "Everything")); // a built-in itself
        // The renamed view keeps its place in the list, and Delete finds it ignoring case.
        var renamed = ListViews.Rename(stored, "my view", "Mine")!;
        Assert.Equal(["Mine", "Other"], renamed.Select(v => v.Name));
        Assert.Equal(["Other"], ListViews.Delete(renamed, "MINE").Select(v => v.Name));
        Assert.Null(ListViews.CleanName(" \t"));
    }

    [Fact]
    public void Views_round_trip_through_their_json()
    {
        // ChangedSince survives Serialize and Parse.
        var stored = ListViews.Save([], "Mine", Mine with { ChangedSince = new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.Zero) });
        var back = ListViews.Parse(ListViews.Serialize(stored));
        Assert.Single(back);
        Assert.True(back[0].Arrangement.Same(stored[0].Arrangement));
        // Entries with an empty or missing name, or that are not objects, are dropped; JSON that
        // cannot be read gives an empty list.
        Assert.Empty(ListViews.Parse("""[{"name":""},{"arrangement":{}},"x"]"""));
        Assert.Empty(ListViews.Parse("{oops"));
    }

    [Fact]
    public void The_current_view_is_the_last_chosen_while_it_matches()
    {
        var stored = ListViews.Save(ListViews.Save([], "A", Mine), "B", Mine);
        // The last chosen view "B" stays current while it matches. With none chosen, the first
        // stored match, "A", is used.
        Assert.Equal("B", ListViews.Current(stored, Mine, "B", false));
        Assert.Equal("A", ListViews.Current(stored, Mine, null, false));
        // The default arrangement matches the built-in All Markups even though "B" was last
        // chosen.
        Assert.Equal("All Markups", ListViews.Current(stored, new ListArrangement(), "B", false));
        // A text filter that no view holds matches nothing, so the result is null.
        Assert.Null(ListViews.Current(stored, Mine with { Filter = "x" }, "B", false));
        // The scope counts only while a set is open.
        Assert.Equal("B", ListViews.Current(stored, Mine with { WholeSet = true }, "B", false));
        Assert.Null(ListViews.Current(stored, Mine with { WholeSet = true }, "B", true));
    }

    [Fact]
    public void Rows_are_filtered_only_while_a_row_filter_is_on()
    {
        var rows = new List<MarkupRow>
        {
            new() { Id = "a", Author = "Ann", Values = new Dictionary<string, JsonNode?>() },
            new() { Id = "b", Author = "Bob", Values = new Dictionary<string, JsonNode?>() },
        };
        // With no row filter every row comes back; Mine keeps only the row whose author it lists.
        Assert.Equal(2, ListViews.FilterRows(rows, new ListArrangement()).Count);
        Assert.Equal(["a"], ListViews.FilterRows(rows, Mine).Select(r => r.Id));
        // The description gives the sort and then the author filter.
        Assert.Equal("By Author, grouped; author Ann.", ListViews.Describe(new SavedListView("x", Mine)));
    }

    [Fact]
    public void The_tables_layout_is_shared_and_told_when_it_changes()
    {
        // The constructor reads the layout JSON, and SortDir "desc" sets Descending.
        var state = new MarkupsTableState("""{"SortId":"page","SortDir":"desc"}""") { Saves = false };
        Assert.Equal("page", state.Layout.SortId);
        Assert.True(state.Layout.Descending);
        int told = 0;
        state.Changed += () => told++;
        // Setting an equal layout raises nothing; only the change of sort direction raises
        // Changed, once.
        state.Set(state.Layout);
        state.Set(state.Layout with { SortId = "page" });
        Assert.Equal(0, told);
        state.Set(state.Layout with { SortDir = "asc" });
        Assert.Equal(1, told);
        // Text that cannot be read gives an empty SortId.
        Assert.Equal("", new MarkupsTableState("junk") { Saves = false }.Layout.SortId);
    }
}
