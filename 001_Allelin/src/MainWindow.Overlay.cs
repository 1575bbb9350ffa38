using Gio;
using GLib;
using Gtk;
using System.Text.Json.Nodes;
using File = System.IO.File;

namespace Allelin;

// Overlaying two drawings: the menu actions and when they are enabled.
internal sealed partial class MainWindow
{
    private void BuildOverlayActions()
    {
        DocAction("overlay-pages", Gated(Command.Compare, () => OverlayPagesAsync(null)), []);
        DocAction("overlay-sheets", Gated(Command.Compare, () =>
            OverlayPagesAsync(OverlayPages.SidebarSources(SelectedSheets))), []);
    }

    private void SyncOverlayActions(Action<string, bool> enable)
    {
        // Both actions share one condition, and neither is offered until the page has reported
        // overlay support.
        bool ready = _hasOverlayPages && OverlayPages.MenuEnabled(
            true, _loaded && _path != null, PageTotal,
            _overlayRunning, _overlayDialogOpen);
        enable("overlay-pages", ready);
        enable("overlay-sheets", ready);
    }

    private void DetectOverlayFeatures(HashSet<string> names)
    {
        // Support is decided only from the feature names the page reported.
        _hasOverlayPages = OverlayPages.CanOverlay(names.Contains);
    }
}
