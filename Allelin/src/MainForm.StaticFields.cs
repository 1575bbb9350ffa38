/*
 * Static state shared by every MainForm window. It holds the embedded resource names and a
 * resource byte cache, a reflected handle to a protected ToolStrip method, and page-call timeouts.
 * It also holds fixed label and zoom tables, the overlay file bookkeeping, and weakly held
 * tooltips.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

// One window of the viewer: menus, tabs, and the PWA hosted in a WebView2.
internal sealed partial class MainForm : Form {
    /// <summary>
    /// Backslashes in the keys become forward slashes, so a resource can be looked up by a slash
    /// path. Each value keeps the manifest's own name.
    /// </summary>
    private static readonly Dictionary<string, string> ResourceNames = Assembly.GetExecutingAssembly()
        .GetManifestResourceNames()
        .ToDictionary(n => n.Replace('\\', '/'), n => n, StringComparer.Ordinal);
    private static readonly Dictionary<string, byte[]> ResourceCache = new();
    /// <summary>
    /// Found once by reflection: the non-public instance OnDropDownOpening(EventArgs) of
    /// ToolStripDropDownItem. The ! asserts that the lookup succeeded.
    /// </summary>
    private static readonly MethodInfo DropDownOpening = typeof(ToolStripDropDownItem).GetMethod(
        "OnDropDownOpening", BindingFlags.Instance | BindingFlags.NonPublic, null, [typeof(EventArgs)], null)!;
    private static readonly TimeSpan SaveTimeout = TimeSpan.FromMinutes(3);
    private static readonly string[] AlignNames = ["Left", "Center", "Right"];
    private static readonly string[] ValignNames = ["Top", "Middle", "Bottom"];
    private static readonly PanelSide[] Sides = [PanelSide.Left, PanelSide.Right];
    private static readonly OverlayFileList OverlayFiles = new();
    /// <summary>
    /// Keys are compared with SetPaths.Comparer, so paths that comparer treats as equal share one
    /// count.
    /// </summary>
    private static readonly Dictionary<string, int> OverlaySheetCounts = new(SetPaths.Comparer);
    private static readonly TimeSpan LoadTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Weak references let the list hold tooltips without keeping them from being garbage
    /// collected.
    /// </summary>
    private static readonly List<WeakReference<ToolTip>> ComponentTips = [];
    private static readonly string[] SidebarTabNames = ["Sheets", "Search", "Set", "Bookmarks"];
    private static readonly TimeSpan PageCallTimeout = TimeSpan.FromMinutes(2);
    private static readonly int[] ZoomPresets = [25, 50, 75, 100, 150, 200, 400, 800];
}
