namespace Allelin;

/// <summary>Opens or closes one panel of a split container by moving its divider over a short
/// time, then collapses it (closing) or leaves it at its size (opening). With motion off, or
/// before the window shows, the panel jumps to its end state.</summary>
internal sealed class PanelSlide : IDisposable
{
    private const int Steps = 8;
    private readonly SplitContainer _split;
    private readonly bool _first;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 15 };
    private Action? _done;
    private bool _show;
    private int _size, _step;

    /// <param name="first">True for Panel1, false for Panel2.</param>
    public PanelSlide(SplitContainer split, bool first)
    {
        _split = split;
        _first = first;
        _timer.Tick += (_, _) => Tick();
    }

    /// <summary>Raised when a slide reaches its end state.</summary>
    public event Action? Completed;

    public bool Running => _timer.Enabled;

    /// <summary>Slides the panel open to <paramref name="size"/> pixels, or shut; <paramref name="done"/>
    /// runs at the end.</summary>
    public void Run(bool show, int size, Action? done = null)
    {
        Finish();
        _show = show;
        _size = Math.Max(0, size);
        _done = done;
        _step = 0;
        if (Chrome.ReduceMotion || !_split.IsHandleCreated || !_split.Visible)
        {
            End();
            return;
        }
        if (show) Collapsed = false;
        _timer.Start();
    }

    /// <summary>Ends a running slide at once, in its end state.</summary>
    public void Finish()
    {
        if (Running) End();
    }

    private bool Collapsed
    {
        set { if (_first) _split.Panel1Collapsed = value; else _split.Panel2Collapsed = value; }
    }

    private int Extent => _split.Orientation == Orientation.Vertical ? _split.Width : _split.Height;

    private void Tick()
    {
        if (++_step >= Steps) { End(); return; }
        double t = Theme.Ease(_step / (double)Steps);
        int panel = (int)Math.Round(_size * (_show ? t : 1 - t));
        int at = _first ? panel : Extent - _split.SplitterWidth - panel;
        try { _split.SplitterDistance = Math.Max(0, Math.Min(Extent - _split.SplitterWidth, at)); }
        catch (InvalidOperationException) { }
    }

    private void End()
    {
        _timer.Stop();
        Collapsed = !_show;
        var done = _done;
        _done = null;
        done?.Invoke();
        Completed?.Invoke();
    }

    public void Dispose() => _timer.Dispose();
}
