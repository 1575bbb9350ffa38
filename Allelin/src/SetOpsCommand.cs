namespace Allelin;

/// <summary>The Windows program's Set menu commands, each enabled by what the set and the page
/// allow (MainForm.UpdateSetOpsCommands).</summary>
internal enum SetOpsCommand
{
    Print, Transmittal, Summary, Csv, Excel, Takeoff, Flatten, Status, Columns, Compare, Rename, UndoRename,
}
