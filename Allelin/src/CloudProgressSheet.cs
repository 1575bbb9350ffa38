using System.Threading;
using Adw;
using GLib;
using Gtk;
using Orientation = Gtk.Orientation;

namespace Allelin;

/// <summary>
/// "Getting ready…". A modal dialog presented on its parent while files download.
/// Its Cancel stops after the current file; what was already downloaded stays.
/// A real percentage once the total is known, indeterminate before that.
/// </summary>
internal sealed class CloudProgressSheet
{
    private readonly Adw.Dialog _dialog = Adw.Dialog.New();
    private readonly Label _label = Gtk.Label.New("");
    private readonly ProgressBar _bar = ProgressBar.New();
    private readonly Button _cancel = Button.NewWithLabel("Cancel");
    private readonly CancellationTokenSource _cts;
    private bool _closed;
    private bool _stopping;

    public CloudProgressSheet(string title, string first, CancellationTokenSource cts)
    {
        _cts = cts;
        _label.SetXalign(0);
        _label.SetWrap(true);
        _label.SetEllipsize(Pango.EllipsizeMode.Middle);
        _label.SetText(first);
        _bar.SetHexpand(true);
        _cancel.SetTooltipText("Stop; what was downloaded stays");
        A11y.Label(_cancel, "Cancel", description: _cancel.GetTooltipText());
        A11y.Label(_bar, title);
        _cancel.OnClicked += (_, _) => Cancel();

        var content = FormStyle.Sheet;
        var box = Box.New(Orientation.Vertical, content.RowSpacing);
        box.Append(_label);
        box.Append(_bar);
        var panel = FormGrid.SheetContent(box,
            FormGrid.ButtonRow(content, [], _cancel));

        _dialog.SetTitle(title);
        _dialog.AddCssClass(FormStyle.Sheet.CssClass);
        _dialog.SetChild(panel);
        _dialog.SetContentWidth(400);
        _dialog.SetFollowsContentSize(true);
        // With closing blocked, Escape and the close button become a close attempt, which is
        // routed to Cancel. The dialog stays up until the owner calls Close.
        _dialog.SetCanClose(false);
        _dialog.OnCloseAttempt += (_, _) => Cancel();
        // Enter activates Cancel, the only button.
        _dialog.SetDefaultWidget(_cancel);
    }

    public void Present(Widget parent) => A11y.Present(_dialog, parent);

    /// <summary>Updates the line and, when the total is known, the bar.</summary>
    public void Show(string line, double? fraction)
    {
        // Once stopping, progress lines are ignored so the stopping message stays. After Close
        // nothing is touched.
        if (_closed || _stopping) return;
        _label.SetText(line);
        // A null fraction leaves the bar where it was. Values outside 0..1 are clamped, e.g. 1.02
        // shows as full.
        if (fraction is { } f) _bar.SetFraction(System.Math.Clamp(f, 0.0, 1.0));
    }

    private void Cancel()
    {
        // Runs once: the token is cancelled a single time however often Cancel or close is tried.
        if (_stopping || _closed) return;
        _stopping = true;
        _cancel.SetSensitive(false);
        _label.SetText("Stopping after this file…");
        // The token source belongs to the caller, which also decides when to call Close.
        _cts.Cancel();
    }

    public void Close()
    {
        if (_closed) return;
        _closed = true;
        // ForceClose bypasses the blocked close set in the constructor.
        _dialog.ForceClose();
    }
}
