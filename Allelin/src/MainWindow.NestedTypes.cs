/*
 * Helpers and nested types for the main window: a visibility test that treats a box as empty when
 * none of its direct children is visible, a widget's rectangle in the root overlay's coordinates,
 * widget holders for bookmark and list rows, small records, and an adapter that exposes window
 * state through IMcpWindow and IMcpPage. The adapter reads the window's private fields on every
 * access rather than caching them, so its answers follow the window's current state and fall back
 * to null, zero or failure once it is closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Gtk;
using Label = Gtk.Label;

namespace Allelin;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Only one level is inspected, so a visible box whose only visible child is an empty box still
    /// counts as content; any visible non-box widget always counts.
    /// </summary>
    internal static bool HasVisibleContent(Widget w)
    {
        if (!w.GetVisible())
        {
            return false;
        }
        if (w is Box b)
        {
            // A visible box counts only while at least one of its children is visible.
            for (Widget c = b.GetFirstChild(); c != null; c = c.GetNextSibling())
            {
                if (c.GetVisible())
                {
                    return true;
                }
            }
            return false;
        }
        return true;
    }

    // x/y/w/h in the window overlay's coordinates, or null when the widget has no rect
    // (unmapped, zero size, or not inside the overlay).
    private (double X, double Y, double W, double H)? OverlayRect(Widget w)
    {
        if (w == null || !w.GetMapped() || w.GetWidth() <= 0 || w.GetHeight() <= 0)
        {
            return null;
        }
        // This check comes before translating, so a mapped widget outside the overlay yields null
        // instead of coordinates relative to an unrelated tree.
        if (!w.IsAncestor(_rootOverlay))
        {
            return null;
        }
        // If the translation fails, the result is also null rather than a rect at the origin.
        if (!w.TranslateCoordinates(_rootOverlay, 0, 0, out double x, out double y))
        {
            return null;
        }
        return (x, y, w.GetWidth(), w.GetHeight());
    }

    private sealed class BookmarkWidgets
    {
        // One bookmark row's widgets plus the node the current bind is showing.
        public required TreeExpander Expander;
        public required EditableLabel Title;
        public required Label Sheet;
        public OutlineNode Node;
        // The row item last bound to this slot.
        public TreeListRow Row;
        public PopoverMenu Menu;
        public string DropClass;
    }

    // A column and the row edited.
    private sealed record ColumnRow(
        ColumnDef Def,
        FormRowBase Row);

    private sealed record ExportChoice(
        MarkupFormat Format,
        bool SelectedOnly);

    private sealed class ListRowWidgets
    {
        public required Box Header;
        public required Box Row;
        public required Image Chevron;
        public required Label HeaderTitle;
        public required Label Count;
        public required Label HeaderTotals;
        public required Label Title;
        public required Label Detail;
        public required Label Trailing;
        public required DrawingArea Swatch;
        public string Stroke;
        public string Fill;
        public PresenceDot Dot;
        /// <summary>
        /// Starts at -1 before any index has been assigned to this slot.
        /// </summary>
        public int Index = -1;
    }

    private sealed class McpWindowAdapter : IMcpWindow, IMcpPage
    {
        private readonly MainWindow _w;
        public McpWindowAdapter(MainWindow window) { _w = window; }
        public MainWindow Window => _w;
        /// <summary>
        /// Each property re-reads the window, so a closed window reports null paths and zero
        /// counts.
        /// </summary>
        public string FilePath => _w._closed ? null : _w._path;
        public string SetFolder => _w._closed ? null : _w._setFolder;
        public int Sheets => _w._closed ? 0 : _w.PageTotal;
        public int Markups => _w._closed ? 0 : _w._model.Markups.Count();
        /// <summary>
        /// All five conditions must hold together, so a pending recovery or a missing document URL
        /// keeps the page not ready even after loading.
        /// </summary>
        public bool IsReady => !_w._closed && _w._pageReady && _w._loaded && _w._docUrl != null && !_w._awaitingRecovery;
        public string RegisterFile(string path) => _w.DocUrl(path);
        public string RegisterExport(string path) => DocumentScheme.RegisterExport(path);
        public void UnregisterExport(string url) => DocumentScheme.Unregister(url);
        public void SetWritable(bool on) { }
        /// <summary>
        /// Once ready, it still awaits the model load and re-checks _closed, because the window can
        /// close during that wait; false means the window closed or the polling ran out.
        /// </summary>
        public async Task<bool> WhenReadyAsync()
        {
            // 120×0.5s = 1min, bounded by close.
            for (int i = 0; i < 120; i++)
            {
                if (_w._closed) return false;
                if (IsReady) { await _w.WhenModelLoadedAsync(); return !_w._closed; }
                await Task.Delay(500);
            }
            return false;
        }
        /// <summary>
        /// A closed window gets an already-completed failed result without calling into the page.
        /// </summary>
        public Task<PageCallResult> CallAsync(string body, JsonObject args, TimeSpan timeout) =>
            _w._closed
                ? Task.FromResult(PageCallResult.Failed("The window is closed."))
                : _w.PageAsync(body, args, timeout);
    }

    private sealed record SetRun(
        List<BatchResult> Results,
        JsonObject Extra,
        int Ms,
        string Error);

    private sealed record JoinAnswer(
        string Server,
        string Code,
        string Name,
        string Email);
}
