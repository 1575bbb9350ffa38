using Adw;
using Gtk;
using Pango;
using Button = Gtk.Button;
using Dialog = Adw.Dialog;

namespace Allelin;

/// <summary>
/// Progress for a stoppable set operation. Cancel (the button or Escape) asks the operation to
/// stop; the dialog closes only when the operation reports that it has ended.
/// </summary>
internal sealed class SetProgressSheet
{
    private readonly SetProgressModel _model;
    private readonly Action _onCancel;
    private bool _closed;

    private readonly Dialog _dialog = Dialog.New();
    private readonly Label _label = Label.New("");
    private readonly ProgressBar _bar = ProgressBar.New();
    private readonly Button _cancel = Button.NewWithLabel("Cancel");

    public SetProgressSheet(SetOp op, int total, Action onCancel)
    {
        _model = new SetProgressModel(op, total);
        _onCancel = onCancel;
        _label.SetXalign(0);
        _label.SetWrap(true);
        _label.SetEllipsize(EllipsizeMode.Middle);
        _bar.SetHexpand(true);
        _cancel.SetTooltipText("Cancel the set operation");
        A11y.Label(_cancel, "Cancel the set operation");
        A11y.Label(_bar, SetText.Title(op));
        _cancel.OnClicked += (_, _) => Cancel();

        var body = Box.New(Orientation.Vertical, FormStyle.Sheet.RowSpacing);
        body.Append(_label);
        body.Append(_bar);

        _dialog.SetTitle(SetText.Title(op));
        _dialog.AddCssClass(FormStyle.Sheet.CssClass);
        _dialog.SetChild(FormGrid.SheetContent(body,
            FormGrid.ButtonRow(FormStyle.Sheet, [], [_cancel])));
        _dialog.SetContentWidth(380);
        _dialog.SetFollowsContentSize(true);
        // Escape then only raises the close attempt. ForceClose in Close is the one way the dialog
        // goes away.
        _dialog.SetCanClose(false);

        // Escape cancels; the dialog itself closes only through Close.
        _dialog.OnCloseAttempt += (_, _) => Cancel();
        _dialog.SetDefaultWidget(_cancel);
        Show();
    }

    public void Present(Widget parent) => A11y.Present(_dialog, parent);

    private void Show()
    {
        var m = _model;
        _label.SetText(m.Label);
        // The cast avoids integer division (3 of 4 would give 0). The clamp shows 12 done of 10 as
        // a full bar.
        _bar.SetFraction(Math.Clamp((double)m.Done / m.Total, 0, 1));
    }

    public void Update(BatchProgressMessage p)
    {
        // Progress arriving after the dialog has closed is dropped.
        if (_closed) return;
        _model.Apply(p);
        Show();
    }

    private void Cancel()
    {
        // Once stopping, further Cancel presses or Escapes do nothing, so _onCancel is not called
        // again.
        if (_model.Stopping || _closed) return;
        _cancel.SetSensitive(false);
        _model.Stop();
        Show();
        _onCancel();
    }

    /// <summary>Closes the dialog once the operation has ended, finished or cancelled.</summary>
    public void Close()
    {
        if (_closed) return;
        _closed = true;
        _dialog.ForceClose();
    }
}
