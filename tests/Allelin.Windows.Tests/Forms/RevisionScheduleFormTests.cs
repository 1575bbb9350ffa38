/*
 * Each test opens a RevisionScheduleForm over fake actions that serve a list of rows and log every
 * call as text. The form is shown modally, and a watcher acts once the grid has rows and then
 * closes the form so ShowDialog returns. Edits go through the grid's own editing path. The tests
 * then compare the call log and snapshots of the number column with the expected trace.
 */
using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// The Revision Schedule: an edit in the table goes to the page, and the table is read again after
// it; a number the page refuses, or one emptied, is put back; Add takes the entry asked for; rows
// of clouds tagged with a revision not in the schedule can't be removed or made current.
public class RevisionScheduleFormTests
{
    /// <summary>
    /// The calls in order, compared whole at the end, so an extra or missing call fails the test.
    /// </summary>
    readonly List<string> _calls = [];
    /// <summary>
    /// The third row, number 9, is the one the tests treat as tagged with a revision not in the
    /// schedule.
    /// </summary>
    List<RevisionRow> _rows = [new("1", "2024-01-10", "Permit", 2, true, false), new("2", "2024-02-01", "Tender", 0, false, false), new("9", "", "", 1, false, true)];

    void Show(Action<RevisionScheduleForm, DataGridView> act)
    {
        // The load hands out a copy of the rows, so the form sees a renumber only when it reads
        // the schedule again.
        var actions = new RevisionActions(
            () => Task.FromResult(new RevisionSchedule(_rows.ToList(), "3")),
            entry => { _calls.Add("add " + entry["number"] + " " + entry["description"]); return Task.FromResult(""); },
            (from, to) =>
            {
                _calls.Add($"renumber {from} {to}");
                // Renumbering to 1 is refused because row 1 already holds that number.
                if (to == "1") return Task.FromResult(false);
                // An accepted renumber rewrites the rows, so the next load shows the new number.
                _rows = _rows.Select(r => r.Number == from ? r with { Number = to } : r).ToList();
                return Task.FromResult(true);
            },
            (number, field, value) => { _calls.Add($"update {number} {field} {value}"); return Task.CompletedTask; },
            number => { _calls.Add("remove " + number); return Task.CompletedTask; },
            number => { _calls.Add("current " + number); return Task.CompletedTask; },
            () => Task.CompletedTask);
        using var form = new RevisionScheduleForm(actions);
        var grid = form.Controls.OfType<DataGridView>().First();
        // The watcher waits for the grid to fill, because the rows arrive from the asynchronous
        // load after the form opens.
        using var watch = Upon(f => f == form && grid.Rows.Count > 0, _ =>
        {
            act(form, grid);
            form.Close();
        });
        form.ShowDialog();
    }

    /// <summary>
    /// BeginEdit, setting the editor's text and EndEdit commit the value the way typing would, and
    /// DoEvents lets the queued reload run before the grid is read.
    /// </summary>
    static void Edit(DataGridView grid, int row, int column, string text)
    {
        grid.CurrentCell = grid.Rows[row].Cells[column];
        grid.BeginEdit(true);
        grid.EditingControl.Text = text;
        grid.EndEdit();
        Application.DoEvents();
    }

    static string Numbers(DataGridView grid) => string.Join(",", grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[1].Value));

    [Fact]
    public void Edits_go_to_the_page_and_refused_or_emptied_numbers_are_put_back()
    {
        var shown = new List<string>();
        Show((_, grid) =>
        {
            Edit(grid, 1, 3, "Tender set");
            Edit(grid, 1, 1, "2A");
            shown.Add(Numbers(grid));
            Edit(grid, 1, 1, "1");
            shown.Add(Numbers(grid));
            Edit(grid, 1, 1, "");
            shown.Add(Numbers(grid));
        });

        // Trace: the description edit is sent, 2 to 2A is accepted, 2A to 1 is refused and put
        // back, and the emptied number sends nothing and is put back, so all three snapshots read
        // 1,2A,9.
        Assert.Equal(["update 2 description Tender set", "renumber 2 2A", "renumber 2A 1"], _calls);
        Assert.Equal(["1,2A,9", "1,2A,9", "1,2A,9"], shown);
    }

    [Fact]
    public void Add_takes_the_entry_and_a_row_not_in_the_schedule_is_not_an_entry()
    {
        bool? removeOnOrphan = null, currentOnOrphan = null;
        using var entry = Upon(f => f is RevisionEntryForm, ask =>
        {
            // Only the third box, the description, is filled; the number in the add call is
            // whatever the entry form already offers.
            var boxes = ask.Controls[0].Controls.OfType<TextBox>().ToList();
            boxes[2].Text = "Addendum";
            Accept(ask);
        });
        Show((form, grid) =>
        {
            grid.CurrentCell = grid.Rows[2].Cells[1];
            removeOnOrphan = Named<Button>(form, "Remove").Enabled;
            currentOnOrphan = Named<Button>(form, "Set Current").Enabled;
            Named<Button>(form, "Add…").PerformClick();
        });

        Assert.False(removeOnOrphan);
        Assert.False(currentOnOrphan);
        Assert.Equal(["add 3 Addendum"], _calls);
    }
}
