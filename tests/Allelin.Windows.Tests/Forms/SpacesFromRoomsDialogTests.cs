/*
 * A WinForms timer drives the dialog from its own message loop while AskAsync is awaited through
 * Result. On its first tick after the dialog is showing and the search has handed over its stop
 * check, it presses Cancel, records whether the stop was asked for and whether the dialog stayed
 * open, then completes the search with two rooms. Later ticks wait for Create to be enabled and
 * press it.
 */
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Allelin;
using Xunit;

namespace Allelin.Windows.Tests.Forms;

// Create Spaces from Rooms: while the search runs, Cancel stops it instead of closing; the rooms
// found so far are then offered, and Create hands back the ticked ones.
public class SpacesFromRoomsDialogTests
{
    /// <summary>
    /// Only the name and the tick vary; the other fields are fixed placeholders.
    /// </summary>
    static RoomProposal Room(string name, bool use) => new(name, "#e53935", "12 m²", "A-101", null, use, new JsonObject());

    [Fact]
    public void Cancel_while_searching_stops_the_search_and_keeps_what_was_found()
    {
        var search = new TaskCompletionSource<RoomSpaces.Search>();
        Func<bool>? stopped = null;
        bool? stoppedAfterCancel = null, openAfterCancel = null;
        var step = 0;
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // The timer does nothing until the dialog is visible and the search callback has
            // handed over its stop check.
            if (Application.OpenForms.OfType<SpacesFromRoomsDialog>().FirstOrDefault() is not { Visible: true } dialog
                || stopped is null) return;
            if (step == 0)
            {
                ((IButtonControl)dialog.CancelButton).PerformClick();
                stoppedAfterCancel = stopped();
                openAfterCancel = dialog.Visible && !dialog.IsDisposed;
                // The search ends only after Cancel, so the results arrive while the dialog is
                // still open.
                search.SetResult(new RoomSpaces.Search([Room("Office", true), Room("Store", false)], true, null));
                step = 1;
            }
            else if (((Button)dialog.AcceptButton).Enabled)
            {
                timer.Stop();
                ((IButtonControl)dialog.AcceptButton).PerformClick();
            }
        };
        timer.Start();
        var rooms = SpacesFromRoomsDialog.AskAsync(null!, 2, (all, progress, stop) =>
        {
            // The stop function is kept for the timer to query, and the returned task stays
            // pending until the timer completes it.
            stopped = stop;
            return search.Task;
        }).Result;

        Assert.True(stoppedAfterCancel);
        Assert.True(openAfterCancel);
        Assert.Equal(["Office", "Store"], rooms!.Select(r => r.Name));
        // The ticks come back as given: the unticked room stays unticked.
        Assert.Equal([true, false], rooms!.Select(r => r.Use));
    }
}
