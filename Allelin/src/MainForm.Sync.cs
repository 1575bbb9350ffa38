/*
 * Builds the Sync menu, whose items hand off to the join, connect, update, disconnect and forget
 * handlers, the first three awaited as async work. UpdateSyncCommands runs each time the drop-down
 * opens, so the items reflect the state at that moment, not at build time.
 */
using System;
using System.Windows.Forms;

namespace Allelin;

partial class MainForm
{
    ToolStripMenuItem BuildSyncMenu()
    {
        var menu = new ToolStripMenuItem("&Sync");
        // Each item is kept in a field rather than a local, so code outside this builder can reach
        // it.
        _syncJoinItem = Item("&Join Server…", Keys.None, async (_, _) => await JoinServerAsync());
        _syncConnectItem = Item("&Connect Document to Project…", Keys.None, async (_, _) => await ConnectDocumentAsync());
        _syncUpdateItem = Item("&Update Sheets from Project", Keys.None, async (_, _) => await UpdateSheetsFromProjectAsync());
        _syncDisconnectItem = Item("&Disconnect Document", Keys.None, (_, _) => SyncDisconnect());
        _syncForgetItem = Item("&Forget This Computer's Servers", Keys.None, (_, _) => ForgetSyncServers());
        menu.DropDownItems.AddRange([_syncJoinItem, _syncConnectItem, _syncUpdateItem, _syncDisconnectItem, new ToolStripSeparator(), _syncForgetItem]);
        menu.DropDown.ShowItemToolTips = true;
        menu.DropDownOpening += (_, _) => UpdateSyncCommands();
        return menu;
    }
}
