/*
 * Adds the two overlay menu actions, enables them only when the page reports overlay support and
 * no overlay dialog or run is active, and runs the overlay dialog. OverlayPagesAsync gathers
 * default sources, builds the host whose callbacks serve files to the page, then hands the choice
 * to RunOverlayAsync.
 */
using Gio;
using GLib;
using Gtk;
using System.Text.Json.Nodes;
using File = System.IO.File;
using Task = System.Threading.Tasks.Task;

namespace Allelin;

// Overlaying two drawings: the menu actions and when they are enabled.
internal sealed partial class MainWindow
{
    private void BuildOverlayActions()
    {
        // overlay-pages passes null so default sources are chosen; overlay-sheets starts from the
        // sheets selected in the sidebar.
        DocAction("overlay-pages", Gated(Command.Compare, () => OverlayPagesAsync(null)), []);
        DocAction("overlay-sheets", Gated(Command.Compare, () =>
            OverlayPagesAsync(OverlayPages.SidebarSources(SelectedSheets))), []);
    }

    private void SyncOverlayActions(Action<string, bool> enable)
    {
        // Both actions switch together, and an open dialog or a running overlay disables them so a
        // second cannot start.
        bool ready = _hasOverlayPages && OverlayPages.MenuEnabled(
            true, _loaded && _path != null, PageTotal,
            _overlayRunning, _overlayDialogOpen);
        enable("overlay-pages", ready);
        enable("overlay-sheets", ready);
    }

    private bool _hasOverlayPages, _overlayRunning, _overlayDialogOpen;
    private OverlayProgressMessage? _overlayLastProgress;
    private OverlayProgressSheet? _overlayProgress;

    /// <summary>Opens the overlay dialog and runs what it hands back. Each source file is served to the page
    /// once; cancelling leaves nothing behind.</summary>
    private async Task OverlayPagesAsync(IReadOnlyList<OverlaySource>? sources)
    {
        if (!_loaded || _path is not { } openPath || !_hasOverlayPages || _overlayRunning || _overlayDialogOpen) return;
        sources ??= OverlayPages.MenuSources(SelectedSheets, _pageIndex, PageTotal, OverlayFiles.Others(openPath).LastOrDefault());
        // URLs are keyed by exact ordinal comparison.
        var calls = new OverlayPagesCalls { Urls = new(StringComparer.Ordinal), Owner = this };
        var host = new OverlayHost(Window,
            new OverlayContext(DisplayName, openPath, OverlayPages.ThisSheetTitles(PageTotal, calls.RawLabel, calls.Title),
                OverlayFiles, OverlaySheetCounts),
            calls.ServeOnce, calls.CountSheets, calls.Preview, calls.SourceImage, AskOverlaySavePathAsync, calls.Release);
        _overlayDialogOpen = true;
        SyncActionStates();
        OverlayChoice? choice;
        try { choice = await OverlayPagesDialog.AskAsync(host, sources); }
        finally
        {
            _overlayDialogOpen = false;
            if (!_closed) SyncActionStates();
        }
        // A choice is dropped when another document was opened while the dialog was up.
        if (choice == null || _closed || _path != openPath) return;
        await RunOverlayAsync(choice, calls.ServeOnce);
    }

    private void DetectOverlayFeatures(HashSet<string> names)
    {
        _hasOverlayPages = OverlayPages.CanOverlay(names.Contains);
    }
}
