using System.Drawing.Printing;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

// Overlay command (Pro): draws two sheets on top of each other in blue and red. Its menu items are
// part of the sheet context menu, so their handlers live next to the page operations they share helpers
// with.
internal sealed partial class MainForm : Form
{
    /// <summary>Inserted into the sheet context menu just after "Rename Sheet…"; the item is shown only when
    /// the selection suits an overlay.</summary>
    private void BuildOverlaySheetsItem()
    {
        _overlaySheetsMenuItem = new ToolStripMenuItem("Overlay These Sheets", null,
            (_, _) => _ = OverlayPagesAsync(OverlayPages.SidebarSources(SelectedSheets)));
        // When the rename item isn't in the menu, IndexOf gives -1 and the overlay item goes to
        // the end of the menu instead.
        int after = _sheetMenu.Items.IndexOf(_renameMenuItem);
        _sheetMenu.Items.Insert(after < 0 ? _sheetMenu.Items.Count : after + 1, _overlaySheetsMenuItem);
        _sheetMenu.Opening += (_, _) =>
        {
            // Visibility and enabled state are worked out again on every opening, so they follow
            // the selection and the license at that moment.
            _overlaySheetsMenuItem.Visible = _docId != null
                && OverlayPages.SidebarItemVisible(SelectedSheets.Count);
            _overlaySheetsMenuItem.Enabled = OverlayCommandsEnabled;
            // Without the paid edition the item stays visible and its tooltip says why it is blocked.
            _overlaySheetsMenuItem.ToolTipText = Edition.IsPro
                ? "Draw the two sheets on top of each other in blue and red (View ▸ Overlay Pages…)"
                : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.";
        };
        _sheetMenu.ShowItemToolTips = true;
    }

    // Enabled by license, document and viewer.
    private bool OverlayCommandsEnabled => OverlayPages.MenuEnabled(Allowed(Command.Compare),
        _ready && _docId != null && _path != null, SheetCount, _overlayRunning, _overlayDialogOpen)
        && OverlayPages.CanOverlay(HasPageFunction);

    /// <summary>Refreshes the View ▸ Overlay Pages… item. It stays visible under a trial so the paid
    /// feature looks present, and shows why it is blocked once the trial is over.</summary>
    private void UpdateOverlayCommands()
    {
        // This can be called before the View menu item exists, and then there is nothing to
        // refresh.
        if (_overlayPagesMenuItem == null)
        {
            return;
        }

        bool licensed = Allowed(Command.Compare);
        _overlayPagesMenuItem.Enabled = OverlayCommandsEnabled;
        _overlayPagesMenuItem.ToolTipText = !licensed
            ? "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings."
            : !OverlayPages.CanOverlay(HasPageFunction)
                ? "Needs the drawing view's overlayPages.render(), which this version doesn't have yet."
                : "";
    }

    /// <summary>The Overlay Pages dialog closed: the page stops a preview still running and lets
    /// go of the sources it read, as the Linux window's release does.</summary>
    private void ShowOverlayNoOverlap() =>
        _ = ExecAsync("if (window.allelin && window.allelin.overlayPages) { window.allelin.overlayPages.cancel(); window.allelin.overlayPages.release(); } 0");

    /// <summary>Opens the overlay dialog and runs what it hands back, in the background. The dialog creates
    /// nothing until it is confirmed, so cancelling leaves no trace: no window, no rendered sheet.</summary>
    private async Task OverlayPagesAsync(IReadOnlyList<OverlaySource>? sources)
    {
        // A second request while the dialog is open or a run is going on is dropped, so only one
        // overlay is in progress at a time.
        if (_docId == null || _path == null || !_ready || _overlayRunning || _overlayDialogOpen
            || !OverlayPages.CanOverlay(HasPageFunction) || !RequirePro())
        {
            return;
        }

        // The path is copied now because the dialog is modal and the open document could change
        // before it returns.
        string openPath = _path;
        // When no sources were passed in, as from the View menu, they come from the selection, the
        // current sheet and the last of the other overlay files.
        sources ??= OverlayPages.MenuSources(SelectedSheets, _pageIndex, SheetCount,
            OverlayFiles.Others(openPath).LastOrDefault());

        // Each source file gets one address in the viewer, reused whenever the dialog or the run asks again.
        Dictionary<string, string> urls = new(SetPaths.Comparer);
        Func<string, string> urlFor = file =>
        {
            if (!urls.TryGetValue(file, out string? url))
            {
                url = DocumentBase + _docs.Register(file);
                urls[file] = url;
            }
            return url;
        };

        var host = new OverlayHost(new OverlayContext(DisplayName, openPath,
            OverlayPages.ThisSheetTitles(SheetCount, i => _model.LabelFor(i), SheetNameOf), OverlayFiles,
            OverlaySheetCounts), urlFor, file => CountOverlaySheetsAsync(file, urlFor),
            args => PageAsync(OverlayPages.SourceImageBody, OverlayPages.SourceImageArgs(args, 16),
                OverlayPages.PreviewTimeout),
            args => PageAsync(OverlayPages.RenderBody, OverlayPages.RunArgs(args), OverlayPages.PreviewTimeout),
            AskOverlaySavePath, () => ShowOverlayNoOverlap());
        // The flag is set before the refresh so the menu items are greyed out while the dialog is
        // showing.
        _overlayDialogOpen = true;
        UpdateOverlayCommands();
        OverlayChoice? choice;
        try
        {
            choice = OverlayPagesDialog.Ask(this, host, sources);
        }
        finally
        {
            // The command comes back when the dialog does, unless the window went away behind it, in
            // which case nothing should follow.
            _overlayDialogOpen = false;
            if (!IsDisposed)
            {
                UpdateOverlayCommands();
            }
        }
        // A cancelled dialog gives null, and nothing is rendered for it.
        if (choice == null || IsDisposed)
        {
            return;
        }

        await RunOverlayAsync(choice, urlFor);
    }

    /// <summary>Asks the viewer how many sheets a source file has, with the error text when it can't tell.</summary>
    private async Task<(int Count, string? Error)> CountOverlaySheetsAsync(string file, Func<string, string> urlFor)
    {
        // Sheet 0 is requested only so its answer carries the page count; the picture itself isn't
        // used.
        var source = new JsonObject
        {
            ["page"] = 0,
            ["url"] = urlFor(file),
            ["file"] = Path.GetFileName(file)
        };
        var result = await PageAsync(OverlayPages.SourceImageBody, OverlayPages.SourceImageArgs(source, 16),
            OverlayPages.PreviewTimeout);
        return result.Ok ? (OverlaySourcePicture.Parse(result.Value).PageCount, null) : (0, result.Error);
    }

    /// <summary>Asks where to save the overlay. A file that is open, here or in another window, is refused.</summary>
    private string? AskOverlaySavePath(IWin32Window owner, string suggested)
    {
        using var dialog = new SaveFileDialog
        {
            Title = "Save Overlay as PDF",
            Filter = "PDF documents (*.pdf)|*.pdf",
            FileName = suggested,
            InitialDirectory = _path != null ? Path.GetDirectoryName(_path) : null,
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(owner) != DialogResult.OK)
        {
            return null;
        }
        // An open file can't be overwritten. The first part is checked only when a document is
        // open, and the check against other windows always runs.
        if (_path != null && AppSettings.SamePath(dialog.FileName, _path) || _context.WindowFor(dialog.FileName) != null)
        {
            MessageBox.Show(owner, "\"" + Path.GetFileName(dialog.FileName)
                + "\" is open. Choose another name for the overlay.", Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        return dialog.FileName;
    }

    /// <summary>Renders the chosen overlay, showing progress when it takes a while and the error when it fails.</summary>
    private async Task RunOverlayAsync(OverlayChoice choice, Func<string, string> urlFor)
    {
        // The running flag is set before anything else, so the menu disables the command and a
        // second run can't start.
        _overlayRunning = true;
        _overlayLastProgress = null;
        UpdateOverlayCommands();
        string? targetId = null;
        try
        {
            string? targetUrl = null;
            string? saveTarget = choice.SaveTarget;
            if (saveTarget != null)
            {
                // The save target is registered only for this run, and the finally block removes
                // it again whether the run succeeds or fails.
                targetId = _docs.Register(saveTarget);
                _docs.SetExportTarget(targetId, saveTarget, false);
                targetUrl = DocumentBase + targetId;
                // Cleared here so that no earlier export's path gets mixed into this run.
                _exportedPath = null;
            }
            // The copy error is cleared here because a failure message appends whatever this run
            // leaves in it.
            _copyError = null;
            JsonObject spec = choice.Model.ToRunSpec(urlFor, targetUrl);
            var run = PageAsync(OverlayPages.RenderBody, OverlayPages.RunArgs(spec), OverlayPages.Timeout);
            // A run that ends within ProgressDelay shows no dialog. A longer one opens the
            // progress dialog and starts it from the last progress report already received.
            if (await Task.WhenAny(run, Task.Delay(OverlayPages.ProgressDelay)) != run && !IsDisposed)
            {
                using var progress = new OverlayProgressDialog(_overlayLastProgress, () => ExecAsync(
                    "if (window.allelin && window.allelin.overlayPages && window.allelin.overlayPages.cancel) window.allelin.overlayPages.cancel(); 0"));
                _overlayProgress = progress;
                try
                {
                    progress.Run(this, run);
                }
                finally
                {
                    _overlayProgress = null;
                }
            }
            // The task is awaited even after the progress dialog has returned, so the result is
            // read and any exception is raised here.
            var result = await run;
            if (IsDisposed)
            {
                return;
            }
            if (!result.Ok)
            {
                // A run the user cancelled ends quietly, with no warning.
                if (OverlayPages.IsCancelled(result.Error))
                {
                    return;
                }
                string? copyError = _copyError;
                string detail = result.Error + (copyError is { Length: > 0 } ? " (" + copyError + ")" : "");
                MessageBox.Show(this, "Couldn't make the overlay\n\n" + detail, Edition.DisplayName,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        finally
        {
            if (targetId != null)
            {
                _docs.Unregister(targetId);
            }
            _overlayRunning = false;
            if (!IsDisposed)
            {
                UpdateOverlayCommands();
            }
        }
    }

    /// <summary>Keeps the latest progress report and passes it to the progress dialog when one is showing.</summary>
    private void OnOverlayProgress(OverlayProgressMessage progress)
    {
        // The report is stored even when no dialog is open yet, so a dialog opened later starts
        // from it.
        _overlayLastProgress = progress;
        _overlayProgress?.Update(progress);
    }
}
