/*
 * Shows one pane per source side by side, all sharing one OverlayPickModel, and returns the picked
 * points through a task. Each pane calls Changed after a load, a placed or moved point, or a
 * Clear. Changed then re-reads CanUse and Hint from the shared model to set the Use Points button
 * and the footer line. Use Points, Cancel, Esc and the window's close button all resolve the same
 * completion source, and only the first result set is kept.
 */
using System.Text.Json.Nodes;

namespace Allelin;

// The window the overlay workflow uses to pick points: every source shown side
// by side, each pane with its own - Fit + zoom buttons, a 12px colour chip and
// a name, and Ctrl+wheel zoom. Use Points resolves with the picked points per
// source; Cancel, Esc or closing the window resolves with null.
internal sealed class OverlayPickWindow
{
    private readonly OverlayPickModel _pick;
    private readonly Adw.Window _window = Adw.Window.New();
    private readonly List<OverlayPickPane> _panes = [];
    private readonly Gtk.Label _hint = Gtk.Label.New("");
    private readonly Gtk.Button _use = Gtk.Button.NewWithLabel("Use Points");
    private readonly Gtk.Button _cancel = Gtk.Button.NewWithLabel("Cancel");
    /// <summary>
    /// Completed once: every later TrySetResult call is ignored, so a close that follows Finish
    /// cannot replace its result.
    /// </summary>
    private readonly TaskCompletionSource<IReadOnlyList<IReadOnlyList<OverlayPoint>>?> _done = new();

    private OverlayPickWindow(OverlayHost host, OverlayModel model)
    {
        // One shared model sized to the source count; each pane reads and writes only its own
        // index in it.
        _pick = new OverlayPickModel(model.Sources.Count);
        _window.SetTitle("Pick Points — Overlay Pages");
        _window.SetDefaultSize(1120, 720);
        _window.SetSizeRequest(720, 480);
        _window.SetTransientFor(host.Owner);
        _window.SetModal(true);

        var sources = (JsonArray)model.ToSpec(host.UrlFor)["sources"]!;

        var stage = Gtk.Box.New(Gtk.Orientation.Horizontal, 1);
        stage.SetHomogeneous(true);
        stage.SetVexpand(true);
        for (var index = 0; index < sources.Count; index++)
        {
            var pane = new OverlayPickPane(index, _pick, model.Sources[index].Color, Changed);
            _panes.Add(pane);
            stage.Append(pane.Widget);
            // Not awaited, so all panes load at the same time and the window appears with each
            // pane showing its loading label. DeepClone hands the pane a detached copy of the
            // source object. Saved points are passed only when the model holds any.
            pane.LoadAsync(host, (JsonObject)sources[index]!.DeepClone(),
                model.Points is null ? null : model.Points[index]);
        }

        _hint.SetXalign(0f);
        _hint.SetHexpand(true);
        _hint.SetWrap(true);
        _hint.AddCssClass("rs-form-sublabel");
        _use.AddCssClass("suggested-action");
        _use.OnClicked += (_, _) => Finish(_pick.UserPoints());
        _cancel.OnClicked += (_, _) => Finish(null);

        var footer = Gtk.Box.New(Gtk.Orientation.Horizontal, FormStyle.Sheet.ButtonSpacing);
        footer.AddCssClass(FormStyle.Sheet.CssClass);
        footer.SetMarginTop(14); footer.SetMarginBottom(14);
        footer.SetMarginStart(20); footer.SetMarginEnd(20);
        _hint.SetValign(Gtk.Align.Center);
        foreach (var wide in new Gtk.Button[] { _cancel, _use })
        {
            var button = (Gtk.Widget)wide;
            button.SetValign(Gtk.Align.Center);
            button.SetSizeRequest(80, -1);
        }
        footer.Append(_hint);
        footer.Append(_cancel);
        footer.Append(_use);

        var vbox = Gtk.Box.New(Gtk.Orientation.Vertical, 0);
        vbox.Append(stage);
        vbox.Append(Gtk.Separator.New(Gtk.Orientation.Horizontal));
        vbox.Append(footer);

        var bar = Adw.HeaderBar.New();
        bar.SetTitleWidget(Adw.WindowTitle.New("Pick Points — Overlay Pages", ""));
        var toolbar = Adw.ToolbarView.New();
        toolbar.AddTopBar(bar);
        toolbar.SetContent(vbox);
        _window.SetContent(toolbar);
        _window.SetDefaultWidget(_use);

        var key = Gtk.EventControllerKey.New();
        key.OnKeyPressed += (_, e) =>
        {
            // Any other key returns false so normal key handling goes on; returning true for Esc
            // stops it.
            if (e.Keyval != Gdk.Constants.KEY_Escape) return false;
            Finish(null);
            return true;
        };
        _window.AddController(key);

        // The window's own X button: resolve as Cancel (null), same as Esc.
        _window.OnCloseRequest += (_, _) =>
        {
            // Finish also ends up here through Close, but its result is already set, so this null
            // is dropped.
            _done.TrySetResult(null);
            return false; // let it close
        };

        // Sets the button state and the hint before any pane has finished loading.
        Changed();
    }

    private void Changed()
    {
        _use.SetSensitive(_pick.CanUse);
        _hint.SetLabel(_pick.Hint);
    }

    private void Finish(IReadOnlyList<IReadOnlyList<OverlayPoint>>? points)
    {
        // The result must be set before Close, because the close-request handler would otherwise
        // resolve with null first.
        _done.TrySetResult(points);
        _window.Close();
    }

    // The two-corner points per source, or null when the window closed unused.
    public static Task<IReadOnlyList<IReadOnlyList<OverlayPoint>>?> AskAsync(
        OverlayHost host, OverlayModel model)
    {
        // The returned task completes only when the user uses, cancels or closes the window.
        var window = new OverlayPickWindow(host, model);
        window._window.Present();
        return window._done.Task;
    }
}
