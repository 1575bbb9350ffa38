using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The Overlay Pages dialog's state apart from Gtk: the sheets to overlay (two to
/// <see cref="MaxSources"/>), each in its colour; how they are aligned (the page's own alignment, none, or
/// points picked on each sheet); and whether the result is inserted or saved. <see cref="ToSpec"/> is what
/// the page's overlayPages.render reads.</summary>
internal sealed class OverlayModel
{
    public const int MinSources = 2;
    public const int MaxSources = 4;

    /// <summary>The colours sources take in turn.</summary>
    public static readonly IReadOnlyList<string> Colors = ["#e53935", "#1e88e5", "#43a047", "#8e24aa"];

    private readonly List<OverlaySource> _sources;
    private readonly int _sheetCount;
    private OverlayAlign _alignBeforePick = OverlayAlign.Automatic;

    public OverlayModel(IReadOnlyList<OverlaySource> initial, int sheetCount)
    {
        _sheetCount = Math.Max(1, sheetCount);
        _sources = initial.Take(MaxSources).ToList();
        // Too few sources are made up with the sheets after the first, in the open document.
        while (_sources.Count < MinSources)
            _sources.Add(new OverlaySource(null, Math.Min(_sources.Count, _sheetCount - 1), Colors[_sources.Count]));
    }

    public IReadOnlyList<OverlaySource> Sources => _sources;

    public OverlayAlign Align { get; private set; } = OverlayAlign.Automatic;

    public OverlayOutput Output { get; set; } = OverlayOutput.Insert;

    /// <summary>The points picked on each source, in source order; null until picked.</summary>
    public IReadOnlyList<IReadOnlyList<OverlayPoint>>? Points { get; private set; }

    public bool CanAdd => _sources.Count < MaxSources;

    public bool CanRemove => _sources.Count > MinSources;

    /// <summary>Point alignment needs points picked on every sheet, the same number (two or more) on each.</summary>
    public bool CanOverlay => Align != OverlayAlign.Points || PointsComplete;

    private bool PointsComplete => Points is { } p && p.Count == _sources.Count
        && p[0].Count >= 2 && p.All(s => s.Count == p[0].Count);

    public bool PickButtonVisible => Align == OverlayAlign.Points;

    public string PickButtonText => Points is null ? "Pick Points…" : "Pick Again…";

    public string PointsNote => PointsComplete
        ? $"{Points![0].Count} points picked on each sheet."
        : "Pick the same points, in the same order, on each sheet.";

    public bool AddSource()
    {
        if (!CanAdd) return false;
        var last = _sources[^1];
        var used = _sources.Select(s => s.Color).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var color = Colors.FirstOrDefault(c => !used.Contains(c)) ?? Colors[_sources.Count % Colors.Count];
        _sources.Add(new OverlaySource(last.File, last.Page, color));
        Points = null;
        return true;
    }

    public bool RemoveSource(int index)
    {
        if (!CanRemove || index < 0 || index >= _sources.Count) return false;
        _sources.RemoveAt(index);
        Points = null;
        return true;
    }

    public void SetColor(int index, string color)
    {
        if (index >= 0 && index < _sources.Count) _sources[index] = _sources[index] with { Color = color };
    }

    /// <summary>Another file for a source (null: the open document); its page is kept unless given.</summary>
    public void SetFile(int index, string? file, int? page = null)
    {
        if (index < 0 || index >= _sources.Count) return;
        _sources[index] = _sources[index] with { File = file, Page = page ?? _sources[index].Page };
        Points = null;
    }

    public void SetPage(int index, int page)
    {
        if (index < 0 || index >= _sources.Count || page < 0) return;
        _sources[index] = _sources[index] with { Page = page };
        Points = null;
    }

    /// <summary>Sets the alignment; true when picking should start now (points chosen, none picked yet).</summary>
    public bool SetAlign(OverlayAlign align)
    {
        if (align == Align) return false;
        if (align == OverlayAlign.Points) _alignBeforePick = Align;
        Align = align;
        return align == OverlayAlign.Points && !PointsComplete;
    }

    public void SetPoints(IReadOnlyList<IReadOnlyList<OverlayPoint>> points) => Points = points;

    /// <summary>A pick cancelled with no points on hand goes back to the alignment before it.</summary>
    public void PickCancelled()
    {
        if (Align == OverlayAlign.Points && !PointsComplete) Align = _alignBeforePick;
    }

    /// <summary>What overlayPages.render reads for a preview.</summary>
    public JsonObject ToSpec(Func<string, string> urlFor)
    {
        var sources = new JsonArray();
        for (var i = 0; i < _sources.Count; i++)
        {
            var s = _sources[i];
            var o = new JsonObject
            {
                ["page"] = s.Page,
                ["color"] = s.Color,
                ["file"] = s.File == null ? null : System.IO.Path.GetFileName(s.File),
            };
            if (s.File != null) o["url"] = urlFor(s.File);
            if (Align == OverlayAlign.Points && PointsComplete)
                o["points"] = new JsonArray([.. Points![i].Select(p => (JsonNode)new JsonArray(p.X, p.Y))]);
            sources.Add(o);
        }
        return new JsonObject
        {
            ["sources"] = sources,
            ["align"] = Align switch { OverlayAlign.None => "none", OverlayAlign.Points => "points", _ => "auto" },
        };
    }

    /// <summary>The spec of the run itself: the preview's, with where the result goes.</summary>
    public JsonObject ToRunSpec(Func<string, string> urlFor, string? exportUrl)
    {
        var spec = ToSpec(urlFor);
        spec["output"] = Output == OverlayOutput.Save && exportUrl != null ? "save" : "insert";
        if (Output == OverlayOutput.Save && exportUrl != null) spec["exportUrl"] = exportUrl;
        return spec;
    }
}
