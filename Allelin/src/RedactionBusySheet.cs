/*
 * Shows a modal sheet with a wrapped caption and a pulsing progress bar that the user can't
 * dismiss; it stays open until Close is called.
 */
namespace Allelin;

/// <summary>Indeterminate task sheet for a large local redaction.</summary>
sealed class RedactionBusySheet
{
    private readonly Adw.Dialog _dialog = Adw.Dialog.New();
    private readonly Gtk.ProgressBar _bar = Gtk.ProgressBar.New();
    private bool _closed;

    public RedactionBusySheet(string text)
    {
        var title = Gtk.Label.New(text);
        title.SetXalign(0);
        title.SetWrap(true);
        _bar.SetHexpand(true);
        var box = Gtk.Box.New(Gtk.Orientation.Vertical, FormStyle.Sheet.RowSpacing);
        box.SetMarginTop(FormStyle.Sheet.MarginTop);
        box.SetMarginBottom(FormStyle.Sheet.MarginBottom);
        box.SetMarginStart(FormStyle.Sheet.MarginStart);
        box.SetMarginEnd(FormStyle.Sheet.MarginEnd);
        box.Append(title);
        box.Append(_bar);
        _dialog.SetTitle("Apply Redactions…".TrimEnd('…'));
        _dialog.AddCssClass(FormStyle.Sheet.CssClass);
        _dialog.SetChild(box);
        _dialog.SetContentWidth(340);
        _dialog.SetFollowsContentSize(true);
        // Closing by the user is refused, so only Close, through ForceClose, removes the sheet.
        _dialog.SetCanClose(false);
        // Pulses the bar every 120 ms; once Close has run, the callback returns false and the
        // timer ends.
        GLib.Functions.TimeoutAdd(0, 120, () => { if (_closed) return false; _bar.Pulse(); return true; });
    }

    public void Present(Gtk.Widget parent) => A11y.Present(_dialog, parent);

    public void Close()
    {
        // Repeated Close calls do nothing after the first.
        if (_closed)
        {
            return;
        }
        _closed = true;
        _dialog.ForceClose();
    }
}
