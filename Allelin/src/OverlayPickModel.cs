namespace Allelin;

/// <summary>The Pick Points window apart from Gtk: one pane per source, each with up to
/// <see cref="MaxPoints"/> markers in the picture's pixels. A press near a marker grabs it (Alt removes
/// it), elsewhere places the next one. <see cref="UserPoints"/> hands the markers back in the sheets'
/// units through each picture's transform (pixels to sheet: [a, b, c, d, e, f]).</summary>
internal sealed class OverlayPickModel
{
    public const int MaxPoints = 4;
    /// <summary>How close, in screen pixels, a press must come to a marker to grab it.</summary>
    public const double GrabRadius = 12;

    private readonly List<OverlayPoint>[] _markers;
    private readonly double[]?[] _transforms;

    public OverlayPickModel(int panes)
    {
        _markers = Enumerable.Range(0, panes).Select(_ => new List<OverlayPoint>()).ToArray();
        _transforms = new double[]?[panes];
    }

    public static string PaneLabel(int index) => $"Sheet {index + 1}";
    public static string ZoomLabel(int index) => PaneLabel(index) + " zoom";
    public static string ClearLabel(int index) => "Clear the points of " + PaneLabel(index).ToLowerInvariant();
    public static string PaneName(int index, string name) => name.Length > 0 ? $"{index + 1}. {name}" : PaneLabel(index);

    public IReadOnlyList<OverlayPoint> Markers(int index) => _markers[index];

    public string CountText(int index) => SetText.Plural(_markers[index].Count, "point");

    public void Clear(int index) => _markers[index].Clear();

    public void SetImage(int index, double width, double height, double[]? transform)
        => _transforms[index] = transform is { Length: 6 } ? transform : null;

    /// <summary>A press at <paramref name="at"/> (picture pixels) at <paramref name="zoom"/>: grabs or, with
    /// Alt, removes the marker under it; else places a new one, unless the pane is full.</summary>
    public (OverlayPress Press, int Marker) Press(int index, OverlayPoint at, double zoom, bool alt)
    {
        var list = _markers[index];
        var radius = GrabRadius / Math.Max(zoom, 0.01);
        var near = list.FindIndex(m => Math.Abs(m.X - at.X) <= radius && Math.Abs(m.Y - at.Y) <= radius);
        if (near >= 0)
        {
            if (!alt) return (OverlayPress.Grabbed, near);
            list.RemoveAt(near);
            return (OverlayPress.Removed, -1);
        }
        if (alt) return (OverlayPress.None, -1);
        if (list.Count >= MaxPoints) return (OverlayPress.Full, -1);
        list.Add(at);
        return (OverlayPress.Placed, list.Count - 1);
    }

    public void Drag(int index, int marker, OverlayPoint to)
    {
        if (marker >= 0 && marker < _markers[index].Count) _markers[index][marker] = to;
    }

    /// <summary>Every pane holds the same number of markers, two or more.</summary>
    public bool CanUse => _markers.Length > 0 && _markers[0].Count >= 2 && _markers.All(m => m.Count == _markers[0].Count);

    public string Hint => CanUse ? "Use these points, or move them to fine-tune."
        : _markers.All(m => m.Count == 0) ? "Click the same spots, in the same order, on each sheet: two at least."
        : "Each sheet needs the same number of points, two or more.";

    /// <summary>The markers in the sheets' units; null when they can't be used yet.</summary>
    public IReadOnlyList<IReadOnlyList<OverlayPoint>>? UserPoints()
        => CanUse ? _markers.Select((m, i) => (IReadOnlyList<OverlayPoint>)m.Select(p => ToSheet(i, p)).ToList()).ToList() : null;

    /// <summary>Points handed back earlier, shown again as markers.</summary>
    public void SetMarkersFromUser(int index, IReadOnlyList<OverlayPoint> points)
    {
        _markers[index].Clear();
        _markers[index].AddRange(points.Take(MaxPoints).Select(p => ToPixels(index, p)));
    }

    private OverlayPoint ToSheet(int index, OverlayPoint p)
        => _transforms[index] is { } t ? new OverlayPoint(t[0] * p.X + t[2] * p.Y + t[4], t[1] * p.X + t[3] * p.Y + t[5]) : p;

    private OverlayPoint ToPixels(int index, OverlayPoint p)
    {
        if (_transforms[index] is not { } t) return p;
        var det = t[0] * t[3] - t[1] * t[2];
        if (Math.Abs(det) < 1e-12) return p;
        double x = p.X - t[4], y = p.Y - t[5];
        return new OverlayPoint((t[3] * x - t[2] * y) / det, (t[0] * y - t[1] * x) / det);
    }
}
