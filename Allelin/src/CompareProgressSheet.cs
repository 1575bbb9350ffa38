using Adw;
using Gtk;

namespace Allelin;

/// The comparison's progress sheet: what it is doing, a bar that fills or pulses, and one Cancel.
/// Progress events update the text and the bar; the cancel is passed on to the caller.
internal sealed class CompareProgressSheet
{
    private readonly Adw.Dialog _dialog = Adw.Dialog.New();
    private readonly Label _label = Label.New("Comparing…");
    private readonly ProgressBar _bar = ProgressBar.New();
    private readonly Button _cancel = Button.NewWithLabel("Cancel");
    private readonly Action _onCancel;
    private bool _stopping;
    private bool _closed;
    private bool _pulsing;

    public CompareProgressSheet(int total, CompareProgressMessage? latest, Action onCancel)
    {
        _onCancel = onCancel;
        _label.SetXalign(0);
        _label.SetWrap(true);
        _bar.SetHexpand(true);
        _cancel.SetTooltipText("Cancel the comparison");
        A11y.Label(_cancel, "Cancel the comparison");
        A11y.Label(_bar, "Comparison progress");
        _cancel.OnClicked += (_, _) => Cancel();

        var content = Box.New(Orientation.Vertical, FormStyle.Sheet.RowSpacing);
        content.Append(_label);
        content.Append(_bar);

        _dialog.SetTitle("Compare Documents");
        _dialog.AddCssClass(FormStyle.Sheet.CssClass);
        _dialog.SetChild(FormGrid.SheetContent(content, FormGrid.ButtonRow(FormStyle.Sheet, [], _cancel)));
        _dialog.SetContentWidth(380);
        _dialog.SetFollowsContentSize(true);
        // Escape and the close button become close attempts routed to Cancel; only Close ends the
        // sheet.
        _dialog.SetCanClose(false);
        _dialog.OnCloseAttempt += (_, _) => Cancel();
        _dialog.SetDefaultWidget(_cancel);

        SetBar(new CompareProgressMessage(0, total, 0, false));
        if (latest is not null) Update(latest);
    }

    public void Present(Widget parent) => A11y.Present(_dialog, parent);

    private void SetBar(CompareProgressMessage p)
    {
        if (p.Determinate)
        {
            _pulsing = false;
            // Max(1, Total) avoids a division by zero. For example, 3 of 4 gives 0.75, and a count
            // past the total stays full.
            _bar.SetFraction(Math.Clamp(p.Done / (double)Math.Max(1, p.Total), 0, 1));
        }
        else if (!_pulsing)
        {
            // Without a count the bar pulses, until a determinate step or the close stops it.
            _pulsing = true;
            // One timer at a time, guarded by _pulsing. It removes itself by returning false once
            // closed or once a determinate step arrives.
            GLib.Functions.TimeoutAdd(0, 120, () =>
            {
                if (_closed || !_pulsing) return false;
                _bar.Pulse();
                return true;
            });
        }
    }

    public void Update(CompareProgressMessage p)
    {
        // A result racing the cancel would repaint a sheet on its way out.
        if (_closed || (_stopping && !p.Cancelled)) return;
        _label.SetText(p.Text);
        SetBar(p);
    }

    private void Cancel()
    {
        // Cancel acts once; the button is disabled and the caller is told only the first time.
        if (_stopping || _closed) return;
        _stopping = true;
        _cancel.SetSensitive(false);
        _label.SetText("Stopping after this sheet…");
        _onCancel();
    }

    public void Close()
    {
        if (_closed) return;
        _closed = true;
        _pulsing = false;
        _dialog.ForceClose();
    }
}
