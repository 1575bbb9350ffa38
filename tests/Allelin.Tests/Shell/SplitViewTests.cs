/*
 * Tests of Split View's rules, all as pure functions or small state objects. SplitPanes turns a
 * PaneState and a click, swap or close into a PanePlan. SplitState holds the open split's focus,
 * its other file, its offset and its reload hold, while MirrorBook orders the edits relayed
 * between panes. SplitMessages, SplitRouting and SplitSetting decide where messages and scripts go
 * and how the split's settings read back.
 */
using System.Text.Json;
using Allelin;
using Xunit;

namespace Allelin.Tests.Shell;

// Split View: how tab clicks and pane commands move the panes, the divider's room, the split's
// own state, and how the edits relayed between the panes are booked.
public class SplitViewTests
{
    // Tabs are told apart by reference, as windows are.
    sealed class Tab(string name) { public override string ToString() => name; }
    /// <summary>
    /// Three tab objects told apart by reference.
    /// </summary>
    static readonly Tab A = new("A"), B = new("B"), C = new("C");
    static readonly Tab[] Tabs = [A, B, C];
    /// <summary>
    /// Looks up a tab by name; a null or unknown name gives null, which is how the cases write a
    /// missing second pane.
    /// </summary>
    static Tab? T(string? name) => Tabs.FirstOrDefault(t => t.ToString() == name);

    /// <summary>
    /// Builds an open split; `file` marks pane two as showing another file.
    /// </summary>
    static PaneState<Tab> Open(Tab first, Tab? second, bool focusedSecond = false, bool file = false) =>
        new(first, true, second, focusedSecond, file);

    [Theory]
    // closed: a click just brings the tab forward
    [InlineData(false, "A", null, false, "B", "Plain", "B", null, false)]
    // open, A | B: clicking B focuses pane 2; clicking C moves the split, pane 2 keeps B
    [InlineData(true, "A", "B", false, "B", "ShowSecond", "A", "B", true)]
    [InlineData(true, "A", "B", false, "C", "MoveFront", "C", "B", false)]
    [InlineData(true, "A", "B", true, "A", "Plain", "A", null, false)]
    // open, A | A (the same document): C takes both panes
    [InlineData(true, "A", "A", false, "C", "MoveFront", "C", "C", false)]
    public void A_tab_click_follows_the_split(bool open, string first, string? second, bool focusedSecond, string tab,
        string move, string? front, string? planSecond, bool focusSecond)
    {
        var state = new PaneState<Tab>(T(first)!, open, T(second), focusedSecond, false);
        // The plan's move, front tab, second tab and focus all come from the case's columns.
        Assert.Equal(new PanePlan<Tab>(Enum.Parse<PaneMove>(move), T(front), T(planSecond), focusSecond), SplitPanes.Click(state, T(tab)!));
    }

    [Fact]
    public void Swap_and_closing_hand_the_split_to_the_other_tab()
    {
        // Swapping A | B puts B in front with A second and focus on pane two.
        Assert.Equal(new PanePlan<Tab>(PaneMove.MoveFront, B, A, true), SplitPanes.Swap(Open(A, B)));
        // The same document in both panes cannot swap, and neither can a pane showing another
        // file.
        Assert.False(SplitPanes.CanSwap(Open(A, A)));
        Assert.False(SplitPanes.CanSwap(Open(A, null, file: true)));
        // Closing the front tab hands the front to B and closes the split. Closing C, which is in
        // neither pane, changes nothing.
        Assert.Equal(new PanePlan<Tab>(PaneMove.MoveFront, B, null, false), SplitPanes.Closed(Open(A, B), A));
        Assert.Equal(PaneMove.None, SplitPanes.Closed(Open(A, B), C).Move);
        // Views travel with their documents.
        Assert.Equal((PaneViewSource.FromSecond, PaneViewSource.FromFirst), SplitPanes.CarryViews(Open(A, B), SplitPanes.Swap(Open(A, B))));
        Assert.Equal((PaneViewSource.Own, PaneViewSource.FromSecond), SplitPanes.CarryViews(Open(A, null, file: true),
            SplitPanes.Click(Open(A, null, file: true), C)));
    }

    /// <summary>
    /// Closed, the next tab after A is B. With B second it is C, with C second it wraps to B, and
    /// with A in both panes it is B.
    /// </summary>
    [Theory]
    [InlineData(false, null, "B")]
    [InlineData(true, "B", "C")]
    [InlineData(true, "C", "B")]
    [InlineData(true, "A", "B")]
    public void Open_in_other_pane_steps_past_both_panes(bool open, string? second, string expected) =>
        Assert.Same(T(expected), SplitPanes.NextForOther(new PaneState<Tab>(A, open, T(second), false, false), Tabs));

    [Fact]
    public void Tabs_are_marked_by_the_pane_they_are_in()
    {
        var s = Open(A, B, focusedSecond: true);
        // A is in the unfocused pane, B in the focused one, and C in neither.
        Assert.Equal(new[] { PaneMarker.Other, PaneMarker.Focused, PaneMarker.None }, Tabs.Select(t => SplitPanes.Marker(s, t)));
        Assert.Same(B, s.FocusedTab);
    }

    /// <summary>
    /// With a length of 1000, a divider of 7 and a minimum of 160, 0.05 rises to 160 and 0.99 falls
    /// to 1000 − 7 − 160 = 833. At 300 both minimums cannot fit, and the result is 150, half the
    /// length.
    /// </summary>
    [Theory]
    [InlineData(0.5, 1000, 500)]
    [InlineData(0.05, 1000, 160)]
    [InlineData(0.99, 1000, 833)]
    [InlineData(0.3, 300, 150)]
    public void The_divider_keeps_both_panes_their_minimum(double ratio, int length, int first) =>
        Assert.Equal(first, SplitGeometry.FirstLength(ratio, length, 7, 160));

    [Fact]
    public void Showing_another_file_gives_the_focus_back_and_reloads_pane_two()
    {
        var split = new SplitState();
        split.Open(SplitOrientation.Horizontal);
        split.Seeded = true;
        // The first focus of pane two claims a tool; the same focus again reports no change.
        Assert.True(split.FocusChanged(true, out var claimed));
        Assert.True(claimed);
        Assert.False(split.FocusChanged(true, out _));

        // Showing another file clears Seeded and the focus on pane two.
        Assert.True(split.ShowOther("/tmp/other.pdf", "/tmp/this.pdf", (a, b) => a == b));
        Assert.Equal("/tmp/other.pdf", split.OtherFile);
        Assert.False(split.Seeded);
        Assert.False(split.FocusedSecond);
        // Pane 2 showing another file is read-only: focusing it claims no tool.
        split.FocusChanged(true, out claimed);
        Assert.False(claimed);
        // This document's own path means "the same document again".
        Assert.False(split.ShowOther("/tmp/this.pdf", "/tmp/this.pdf", (a, b) => a == b));
        Assert.Null(split.OtherFile);
    }

    [Fact]
    public void A_nudge_turns_sync_on_and_none_puts_the_offset_back()
    {
        // A nudge of (4, −2) with 2 as the last argument leaves the offset at (2, −1), and the
        // first nudge also turns sync on.
        var split = new SplitState();
        split.Open(SplitOrientation.Vertical);
        Assert.Equal(SplitNudgeResult.SyncTurnedOn, split.Nudge(4, -2, 2));
        Assert.Equal((2.0, -1.0), (split.OffsetX, split.OffsetY));
        Assert.Equal("Offset 2, −1", SplitText.Offset(split.OffsetX, split.OffsetY));
        // A zero nudge aligns the panes and clears the offset, which then prints as empty text.
        Assert.Equal(SplitNudgeResult.Aligned, split.Nudge(0, 0, 2));
        Assert.False(split.HasOffset);
        Assert.Equal("", SplitText.Offset(0, 0));
    }

    [Fact]
    public void Renumbered_sheets_hold_pane_two_and_drop_its_edits_until_it_reloads()
    {
        var split = new SplitState();
        split.Open(SplitOrientation.Vertical);
        // Renumbering five sheets to the same order begins no hold, while dropping one of three
        // sheets does. A second begin during the hold is refused.
        Assert.False(split.BeginReloadHold(SplitMessages.Renumbers(5, [0, 1, 2, 3, 4])));
        Assert.True(split.BeginReloadHold(SplitMessages.Renumbers(2, [0, 2])));
        Assert.False(split.BeginReloadHold(true));
        // While held, only batches from pane two are dropped.
        Assert.True(split.DropsSecondBatch(fromSecond: true));
        Assert.False(split.DropsSecondBatch(fromSecond: false));
        // The hold ends once; a second end reports false.
        Assert.True(split.EndReloadHold());
        Assert.False(split.EndReloadHold());
    }

    [Fact]
    public void Edits_are_taken_once_in_order_and_those_the_seed_holds_are_not_replayed()
    {
        var book = new MirrorBook();
        // Sequences are tracked per source: 1:2 repeated is refused, while source 7 starts its own
        // count.
        Assert.True(book.Accept(1, 1));
        Assert.True(book.Accept(1, 2));
        Assert.False(book.Accept(1, 2));
        Assert.True(book.Accept(7, 1));
        book.Enqueue(1, 1, "one");
        book.Enqueue(1, 2, "two");
        book.Enqueue(7, 1, "other");
        // Covered(1, 1) drops "one", so the drain yields the other two in the order they were
        // enqueued; a second drain is empty.
        book.Covered(1, 1);
        Assert.Equal(new[] { "two", "other" }, book.Drain());
        Assert.Empty(book.Drain());
        // Reads the from and seq fields of the seed; text that is not JSON gives null.
        Assert.Equal((3, 42L), SplitScripts.SeedCoverage("""{"from":3,"seq":42,"pages":[]}"""));
        Assert.Null(SplitScripts.SeedCoverage("not json"));
    }

    [Theory]
    [InlineData("mirror", false, false, "RelayMirror", true)]
    [InlineData("ready", true, false, "SecondReady", true)]
    [InlineData("selection", true, false, "None", true)]
    [InlineData("selection", true, true, "None", false)]
    [InlineData("pages", false, false, "StructureChanged", false)]
    [InlineData("view", false, false, "RelayView", false)]
    public void Page_messages_are_routed_by_pane(string type, bool fromSecond, bool focusedSecond, string action, bool swallow)
    {
        var split = new SplitState();
        split.Open(SplitOrientation.Vertical);
        split.FocusedSecond = focusedSecond;
        // The cases cover which action each message type maps to, and whether it is swallowed for
        // the pane it came from and the current focus.
        var route = SplitMessages.Route(type, "", false, fromSecond, split, shared: false);
        Assert.Equal((action, swallow), (route.Action.ToString(), route.Swallow));
    }

    [Theory]
    [InlineData("window.allelin.setAuthor(\"x\"); 0", true, true)]
    [InlineData("window.allelin.setTool(\"pen\"); 0", false, true)]
    [InlineData("window.allelin.save(); 0", true, false)]
    public void Scripts_reach_the_panes_they_concern(string js, bool primary, bool second)
    {
        // With pane two ready, seeded and focused, setAuthor reaches both panes, setTool only pane
        // two, and save only the primary.
        var split = new SplitState();
        split.Open(SplitOrientation.Vertical);
        (split.SecondReady, split.Seeded, split.FocusedSecond) = (true, true, true);
        Assert.Equal(new SplitRouting.Delivery(primary, second), SplitRouting.Deliver(js, split));
    }

    [Fact]
    public void Split_settings_read_back_what_they_store()
    {
        // A stored key reads back as its orientation, while an unknown key reads as Vertical.
        Assert.Equal(SplitOrientation.Horizontal, SplitSetting.Orientation(SplitSetting.Key(SplitOrientation.Horizontal)));
        Assert.Equal(SplitOrientation.Vertical, SplitSetting.Orientation("diagonal"));
        // NaN falls back to 0.5, and 0.97 is held to 0.9.
        Assert.Equal(0.5, SplitSetting.Ratio(double.NaN));
        Assert.Equal(0.9, SplitSetting.Ratio(0.97));
        // With three items, starting from -1 forward gives 0, from 1 forward gives 2, and from 2
        // backward gives 1; with no items the result is -1.
        Assert.Equal(new[] { 0, 2, 1, -1 }, new[] { (3, -1, true), (3, 1, true), (3, 2, false), (0, 0, true) }
            .Select(c => PaneCycle.Next(c.Item1, c.Item2, c.Item3)));
    }
}
