using System.Collections.Generic;

namespace Allelin;

/// <summary>
/// One element of a tool's preview, in frame pixels: a path (Polyline, Rect, RoundRect, Ellipse)
/// stroked and filled in "#RRGGBB" colours, a line of text in its box, or a picture.
/// </summary>
internal sealed record PreviewShape(PreviewKind Kind, double X, double Y, double Width, double Height)
{
    public IReadOnlyList<(double x, double y)> Points { get; init; } = [];
    public bool Closed { get; init; }
    public string? Stroke { get; init; }
    public double LineWidth { get; init; } = 1;
    public double[]? Dash { get; init; }
    public string? Fill { get; init; }
    public double FillOpacity { get; init; } = 1;
    public string Text { get; init; } = "";
    public string Color { get; init; } = "#000000";
    public double FontSize { get; init; } = 10;
    public bool Bold { get; init; }
    /// <summary>"left", "center" or "right".</summary>
    public string Align { get; init; } = "left";
    /// <summary>"top", "middle" or "bottom".</summary>
    public string VAlign { get; init; } = "top";
    /// <summary>PNG bytes of a picture.</summary>
    public byte[]? ImageBytes { get; init; }
}
