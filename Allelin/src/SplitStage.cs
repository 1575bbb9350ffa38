namespace Allelin;

/// <summary>
/// The Windows program's drawing area: the first pane alone, or, in Split View, the two panes side
/// by side (vertical) or one over the other (horizontal) with a <see cref="SplitGrip"/> between.
/// Each pane keeps its minimum beside the divider (SplitGeometry); dragging the grip reports the
/// ratio as it goes and once more when the drag ends, and a double-click on it halves the split.
/// </summary>
internal sealed class SplitStage : Panel
{
    /// <summary>The divider's and each pane's least extent, in logical units.</summary>
    const int Divider = 7, Minimum = 160;

    private readonly SplitGrip _grip = new() { Visible = false };
    private Control? _first;
    private Control? _second;
    private SplitOrientation _orientation = SplitOrientation.Vertical;
    private double _ratio = 0.5;

    /// <summary>The ratio, and whether the drag that set it has ended.</summary>
    public event Action<double, bool>? RatioChanged;

    public SplitStage()
    {
        _grip.Stage = this;
        _grip.Dragged += ratio => SetRatio(ratio, false);
        _grip.DragEnded += () => RatioChanged?.Invoke(_ratio, true);
        _grip.ResetRequested += () => SetRatio(SplitGeometry.Reset(Length, Dp(Divider), Dp(Minimum)), true);
        Controls.Add(_grip);
    }

    int Dp(int value) => LogicalToDeviceUnits(value);

    /// <summary>The length the split divides: the width side by side, the height one over the other.</summary>
    int Length => _orientation == SplitOrientation.Vertical ? ClientSize.Width : ClientSize.Height;

    /// <summary>The first pane, filling the stage while there is no second.</summary>
    public void Attach(Control first)
    {
        _first = first;
        first.Dock = DockStyle.None;
        Controls.Add(first);
        PerformLayout();
    }

    public SplitOrientation Orientation
    {
        get => _orientation;
        set
        {
            _orientation = value;
            _grip.Vertical = value == SplitOrientation.Vertical;
            PerformLayout();
        }
    }

    /// <summary>Whether the second pane has the focus.</summary>
    public bool FocusedSecond { get; set; }

    /// <summary>Splits the stage with <paramref name="second"/> at <paramref name="ratio"/>.</summary>
    public void Begin(Control second, SplitOrientation orientation, double ratio)
    {
        _second = second;
        second.Dock = DockStyle.None;
        Controls.Add(second);
        _ratio = ratio;
        _grip.Visible = true;
        Orientation = orientation;
    }

    /// <summary>Takes the second pane out; the first fills the stage again.</summary>
    public void End()
    {
        if (_second is not null) Controls.Remove(_second);
        _second = null;
        _grip.Visible = false;
        FocusedSecond = false;
        PerformLayout();
    }

    /// <summary>The ratio the divider would have at a point of the stage.</summary>
    public double RatioFor(Point point)
    {
        var length = Math.Max(1, Length);
        var at = _orientation == SplitOrientation.Vertical ? point.X : point.Y;
        return SplitGeometry.Clamp((double)at / length, length, Dp(Divider), Dp(Minimum));
    }

    void SetRatio(double ratio, bool finished)
    {
        _ratio = ratio;
        PerformLayout();
        RatioChanged?.Invoke(_ratio, finished);
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        var area = ClientRectangle;
        if (_first is null) return;
        if (_second is null)
        {
            _first.Bounds = area;
            return;
        }
        int divider = Dp(Divider);
        int first = SplitGeometry.FirstLength(_ratio, Length, divider, Dp(Minimum));
        if (_orientation == SplitOrientation.Vertical)
        {
            _first.Bounds = new Rectangle(0, 0, first, area.Height);
            _grip.Bounds = new Rectangle(first, 0, divider, area.Height);
            _second.Bounds = new Rectangle(first + divider, 0, Math.Max(0, area.Width - first - divider), area.Height);
        }
        else
        {
            _first.Bounds = new Rectangle(0, 0, area.Width, first);
            _grip.Bounds = new Rectangle(0, first, area.Width, divider);
            _second.Bounds = new Rectangle(0, first + divider, area.Width, Math.Max(0, area.Height - first - divider));
        }
    }
}
