using Adw;
using Gtk;

namespace Allelin;

/// A modal sheet with a title, a lead line, the caller's blocks and buttons: OK, and Cancel unless
/// it is left out.
internal sealed class ReviewSheet
{
    private readonly string _title;
    private readonly Label _lead;
    public Adw.Dialog Dialog { get; } = Adw.Dialog.New();
    public Button Ok { get; }
    public Button? Cancel { get; }
    /// <summary>
    /// Completes once: true for OK, false for Cancel, and false when the sheet is closed any other
    /// way.
    /// </summary>
    private readonly TaskCompletionSource<bool> _done = new();

    public ReviewSheet(string title, string lead, string okText, string? cancelText = "Cancel",
        int maxChars = 60)
    {
        _title = title;
        _lead = FormGrid.Lead(lead, maxChars);
        _lead.SetVisible(lead.Length > 0);
        Ok = Button.NewWithLabel(okText);
        Ok.AddCssClass("suggested-action");
        Ok.OnClicked += (_, _) => Finish(true);
        if (cancelText is not null)
        {
            Cancel = Button.NewWithLabel(cancelText);
            Cancel.OnClicked += (_, _) => Finish(false);
        }
        // Closing without a button counts as declining; TrySetResult leaves an earlier answer
        // alone.
        Dialog.OnClosed += (_, _) => _done.TrySetResult(false);
        Dialog.SetTitle(title);
        Dialog.AddCssClass(FormStyle.Sheet.CssClass);
    }

    /// Replaces the lead line, hiding it while empty.
    public void SetLead(string text)
    {
        _lead.SetText(text);
        _lead.SetVisible(text.Length > 0);
    }

    public Task<bool> AskAsync(Widget parent, params Widget[] blocks)
    {
        var top = Box.New(Orientation.Vertical, FormStyle.Sheet.CaptionSpacing);
        top.Append(FormGrid.Title(_title));
        top.Append(_lead);
        var children = new List<Widget> { top };
        children.AddRange(blocks);
        // the buttons last, Cancel before OK
        children.Add(FormGrid.ButtonRow(FormStyle.Sheet, [],
            Cancel is null ? [Ok] : [Cancel, Ok]));
        Dialog.SetChild(FormGrid.SheetContent(children.ToArray()));
        Dialog.SetFollowsContentSize(true);
        Dialog.SetDefaultWidget(Ok);
        A11y.Present(Dialog, parent);
        return _done.Task;
    }

    private Widget[] _content = [];

    /// <summary>Raised once the sheet is answered: true for OK.</summary>
    public event Action<bool, ReviewSheet>? Response;

    public void SetBody(string text) => SetLead(text);

    /// <summary>The blocks <see cref="Present"/> shows under the lead.</summary>
    public void SetContent(params Widget[] blocks) => _content = blocks;

    /// <summary>Shows the sheet with its content; the answer comes through <see cref="Response"/>.</summary>
    public async void Present(Widget parent) => Response?.Invoke(await AskAsync(parent, _content), this);

    /// <summary>Shows the sheet with these blocks; true for OK.</summary>
    public Task<bool> PresentAsync(Widget parent, params Widget[] blocks) => AskAsync(parent, blocks);

    private void Finish(bool ok)
    {
        // The answer is set before the forced close, so the false from OnClosed can't replace it.
        _done.TrySetResult(ok);
        Dialog.ForceClose();
    }

    /// A heading with its table under it.
    public static Box Headed(string title, Widget under)
    {
        var box = Box.New(Orientation.Vertical, FormStyle.Sheet.CaptionSpacing);
        box.Append(FormGrid.Title(title));
        box.Append(under);
        return box;
    }
}
