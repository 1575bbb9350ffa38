namespace Allelin;

/// <summary>Bookmarks from Sheet Labels, when the document already has bookmarks: replace them,
/// add the sheets' after them, or cancel (<see cref="BookmarkText.FromLabelsQuestion"/>'s words).</summary>
internal sealed class LabelsDialog : AskSheet
{
    private LabelsDialog(BookmarkText.LabelsQuestion question) : base(question.Title, question.Body, question.Replace)
    {
        Extra(question.AddAfter, DialogResult.Yes);
        ((Button)CancelButton).Text = question.Cancel;
    }

    public static LabelsChoice Ask(IWin32Window owner, BookmarkText.LabelsQuestion question)
    {
        using var dialog = new LabelsDialog(question);
        bool replace = dialog.AskOver(owner);
        return replace ? LabelsChoice.Replace : dialog.DialogResult == DialogResult.Yes ? LabelsChoice.AddAfter : LabelsChoice.Cancel;
    }
}
