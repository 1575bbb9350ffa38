namespace Allelin;

/// <summary>The panes F6 steps through in the Windows program's main window, in order.</summary>
internal enum FocusPane { Sidebar, Strip, Drawing, SecondDrawing, Properties, List }
