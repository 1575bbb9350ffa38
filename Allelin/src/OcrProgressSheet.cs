/*
 * Shows the progress of one recognition run in a dialog and turns every way of closing it into one
 * cancel request to the caller's callback. The caller constructs the sheet, presents it, updates
 * it as parts finish, then closes it. Once Close runs, every later call does nothing; once
 * cancelling starts, updates are ignored so the stopping message stays.
 */
using Adw;
using GObject;
using Gtk;

namespace Allelin;

/// <summary>
/// The progress sheet for one recognition run.
/// </summary>
internal sealed class OcrProgressSheet
{
    public OcrProgressSheet(Action onCancel)
    {
        _onCancel = onCancel;
        _label.SetXalign(0);
        _label.SetEllipsize(Pango.EllipsizeMode.Middle);
        _bar.SetHexpand(true);
        _cancel.SetHalign(Align.End);
        A11y.Label(_cancel, "Cancel", null);
        A11y.Label(_bar, "Recognize Text (OCR)…".TrimEnd('…'), null);
        _cancel.OnClicked += (_, _) => Cancel();
        var content = SheetRows.Progress(_label, _bar, _cancel);

        _dialog.SetTitle("Recognize Text (OCR)…".TrimEnd('…'));
        _dialog.AddCssClass(FormStyle.Sheet.CssClass);
        _dialog.SetChild(content);
        _dialog.SetContentWidth(400);
        _dialog.SetFollowsContentSize(true);
        // Not through Escape or the swipe, but through Cancel, so what the
        // button means is what every way of closing it means.
        _dialog.SetCanClose(false);
        // Escape or a swipe lands here, so it behaves exactly like the Cancel button.
        _dialog.OnCloseAttempt += (_, _) => Cancel();
        _dialog.SetDefaultWidget(_cancel);
    }

    private readonly Action _onCancel;
    private bool _closed;
    private bool _shown;
    private bool _stopping;
    private readonly Adw.Dialog _dialog = Adw.Dialog.New();
    private readonly Label _label = Label.New("Reading the sheets…");
    private readonly ProgressBar _bar = ProgressBar.New();
    private readonly Button _cancel = Button.NewWithLabel("Cancel");

    public void Present(Widget parent)
    {
        // A sheet closed before it was presented never appears.
        if (_closed) { return; }
        _shown = true;
        A11y.Present(_dialog, parent);
    }

    public void Update(int done, int total, string text)
    {
        if (_closed || _stopping) { return; }
        // For example, 3 of 4 done gives 0.75; a total of 0 divides by 1 instead, and the clamp
        // keeps a done count above the total at 1.
        _bar.SetFraction(Math.Clamp((double)done / Math.Max(1, total), 0d, 1d));
        _label.SetText(text);
    }

    private void Cancel()
    {
        // Repeated cancels are ignored, so the callback runs at most once.
        if (_stopping || _closed) { return; }
        _stopping = true;
        _cancel.SetSensitive(false);
        _label.SetText("Stopping after this part of the sheet…");
        _onCancel();
    }

    public void Close()
    {
        if (_closed) { return; }
        _closed = true;
        // Only a presented dialog is force-closed.
        if (_shown)
        {
            _dialog.ForceClose();
        }
    }
}
