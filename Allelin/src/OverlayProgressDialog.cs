namespace Allelin;

/// <summary>The progress window of an overlay run: the page's text and the sheets done.</summary>
internal sealed class OverlayProgressDialog : ProgressSheet
{
    private double _fraction;

    public OverlayProgressDialog(OverlayProgressMessage? latest, Func<Task> onCancel) : base("Overlay Pages", onCancel) =>
        Update(latest ?? new OverlayProgressMessage("", 0, 0));

    public void Update(OverlayProgressMessage p)
    {
        if (Stopping || IsDisposed) return;
        Line.Text = p.Text;
        _fraction = p.Fraction(_fraction);
        Fill(_fraction);
    }
}
