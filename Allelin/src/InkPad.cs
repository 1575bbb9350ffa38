using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Cairo;

namespace Allelin;

/// <summary>The strokes of a signature pad in canvas units, their smoothing, and their picture.</summary>
internal sealed class InkPad
{
    public readonly record struct Point(double X, double Y);
    public readonly record struct Segment(Point C1, Point C2, Point End);
    public sealed record SmoothPath(Point Start, IReadOnlyList<Segment> Segments);

    private readonly List<List<Point>> _strokes = new();

    public InkPad(double width, double height)
    {
        Width = width;
        Height = height;
    }

    public double Width { get; }
    public double Height { get; }

    /// <summary>The signing line, a quarter of the height above the bottom.</summary>
    public double BaselineY => Height * 0.75;

    public IReadOnlyList<IReadOnlyList<Point>> Strokes => _strokes;
    public bool IsEmpty => _strokes.Count == 0;

    /// <summary>Raised when a stroke starts or ends, or the pad is cleared.</summary>
    public event Action? Changed;

    public void Begin(double x, double y)
    {
        _strokes.Add(new List<Point> { new(x, y) });
        Changed?.Invoke();
    }

    public void Extend(double x, double y)
    {
        if (_strokes.Count == 0) return;
        List<Point> stroke = _strokes[^1];
        // A point on top of the last one adds nothing to the curve.
        if (stroke[^1] == new Point(x, y)) return;
        stroke.Add(new Point(x, y));
    }

    public void End() => Changed?.Invoke();

    public void Clear()
    {
        _strokes.Clear();
        Changed?.Invoke();
    }

    /// <summary>"#RRGGBB" as bytes; anything unreadable is black.</summary>
    public static (byte R, byte G, byte B) Hex(string hex)
    {
        string h = (hex ?? "").TrimStart('#');
        if (h.Length != 6 || !int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v))
            return (0, 0, 0);
        return ((byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    /// <summary>A Catmull-Rom curve through the points as cubic Bézier segments.</summary>
    public static SmoothPath Smooth(List<Point> points)
    {
        var segments = new List<Segment>();
        for (int i = 0; i + 1 < points.Count; i++)
        {
            Point p0 = points[Math.Max(i - 1, 0)], p1 = points[i], p2 = points[i + 1];
            Point p3 = points[Math.Min(i + 2, points.Count - 1)];
            segments.Add(new Segment(
                new Point(p1.X + (p2.X - p0.X) / 6, p1.Y + (p2.Y - p0.Y) / 6),
                new Point(p2.X - (p3.X - p1.X) / 6, p2.Y - (p3.Y - p1.Y) / 6),
                p2));
        }
        return new SmoothPath(points[0], segments);
    }

    /// <summary>The strokes drawn in the ink on a clear canvas, trimmed to the ink; null when empty.</summary>
    public SignaturePicture? Render(string inkHex)
    {
        if (IsEmpty) return null;
        int width = (int)Math.Ceiling(Width), height = (int)Math.Ceiling(Height);
        using var surface = new ImageSurface(Format.Argb32, width, height);
        using (var cr = new Context(surface))
        {
            var (r, g, b) = Hex(inkHex);
            cr.SetSourceRgb(r / 255.0, g / 255.0, b / 255.0);
            cr.LineWidth = 2.4;
            cr.LineCap = LineCap.Round;
            cr.LineJoin = LineJoin.Round;
            foreach (var stroke in _strokes)
            {
                cr.NewPath();
                if (stroke.Count == 1)
                {
                    cr.Arc(stroke[0].X, stroke[0].Y, 1.2, 0, 2 * Math.PI);
                    cr.Fill();
                    continue;
                }
                SmoothPath path = Smooth(stroke);
                cr.MoveTo(path.Start.X, path.Start.Y);
                foreach (var seg in path.Segments)
                    cr.CurveTo(seg.C1.X, seg.C1.Y, seg.C2.X, seg.C2.Y, seg.End.X, seg.End.Y);
                cr.Stroke();
            }
        }
        surface.Flush();
        int stride = surface.Stride;
        byte[] data = surface.GetData().ToArray();
        // Cairo keeps premultiplied B, G, R, A rows; the picture holds straight R, G, B, A.
        var pixels = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int s = y * stride + x * 4, d = (y * width + x) * 4;
                int a = data[s + 3];
                if (a == 0) continue;
                pixels[d] = (byte)Math.Min(255, data[s + 2] * 255 / a);
                pixels[d + 1] = (byte)Math.Min(255, data[s + 1] * 255 / a);
                pixels[d + 2] = (byte)Math.Min(255, data[s] * 255 / a);
                pixels[d + 3] = (byte)a;
            }
        return new SignaturePicture(pixels, width, height).Trimmed();
    }
}
