namespace Allelin;

/// <summary>The progress window of an operation over a set's files: the file in hand and how many
/// are done out of the set's count.</summary>
internal sealed class SetProgressDialog : ProgressSheet
{
    private readonly int _files;

    public SetProgressDialog(SetOp op, int files, Func<Task> onCancel) : base(SetText.Title(op), onCancel)
    {
        _files = files;
        Update(new BatchProgressMessage(0, files, ""));
    }

    public void Update(BatchProgressMessage p)
    {
        if (Stopping || IsDisposed) return;
        int total = p.Total ?? _files;
        string count = p.Done is { } d ? $"{Math.Min(d, total)} of {SetText.Plural(total, "file")}" : "";
        Line.Text = p.File.Length > 0 && count.Length > 0 ? $"{p.File} ({count})"
            : p.File.Length > 0 ? p.File : count.Length > 0 ? count : Text + "…";
        Fill(p.Done is { } done && total > 0 ? done / (double)total : null);
    }
}
