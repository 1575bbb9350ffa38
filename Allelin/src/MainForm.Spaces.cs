/*
 * Builds the menu item that turns rooms into spaces, and runs that command. A dialog gathers the
 * room spaces the page finds across the sheets, and then the chosen list is added to the page in
 * one call. The command checks the permission and the page function again itself before it does
 * anything.
 */
namespace Allelin;

// Creating spaces from the rooms found on the sheets.
internal sealed partial class MainForm
{
    private ToolStripMenuItem SpacesFromRoomsItem() =>
        this.Gate(this.Doc(this.Feature(
            Item("Create Spaces from Rooms…", Keys.None, (_, _) => CreateSpacesFromRoomsAsync(), null),
            "spaces.add")), Command.Spaces);

    /// <summary>Asks which rooms to turn into spaces, then adds them on the page.</summary>
    private async Task CreateSpacesFromRoomsAsync()
    {
        if (!Allowed(Command.Spaces) || !HasPageFunction("spaces.add"))
            return;
        // The page and the space count are captured before the dialog is awaited, so the finder
        // works with the values from when the command started.
        var page = _pageIndex;
        var existing = _sheetSpaces.Count;
        var rooms = await SpacesFromRoomsDialog.AskAsync(this, SheetCount, (all, progress, stopped) =>
            RoomSpaces.FindAsync(all, page, SheetCount, existing,
                args => PageAsync(
                    "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return await window.allelin.spaces.fromRooms({ pages });",
                    args, TimeSpan.FromMinutes(10)),
                progress, stopped));
        // A null list ends the command with nothing added. A window closed during the dialog is
        // not touched again.
        if (rooms == null || IsDisposed)
            return;
        var result = await PageAsync("return window.allelin.spaces.addMany(list).length;", RoomSpaces.CreateArgs(rooms));
        if (!IsDisposed && !result.Ok)
            MessageBox.Show(this, result.Error, Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}
