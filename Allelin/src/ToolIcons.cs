/*
 * Holds vector glyphs for some tools in a 256-unit square, keyed by tool id. Each glyph is a list
 * of shapes, and each shape is a path of move, line, cubic and close operations built by small
 * helpers and either stroked at a given width or filled. Find returns the list for an id, or null
 * when the id has none.
 */
using System.Collections.Generic;

namespace Allelin;

/// <summary>
/// Vector glyphs for the tools that have one, in a 256-unit square: a tool without one shows its
/// text glyph instead.
/// </summary>
internal static class ToolIcons
{
    /// <summary>
    /// M, L and C pack their coordinates into an op tagged with the path letter; Z is one shared op
    /// with no coordinates.
    /// </summary>
    private static IconShape.Op M(double x, double y) => new('M', [x, y]);
    private static IconShape.Op L(double x, double y) => new('L', [x, y]);
    private static IconShape.Op C(double x1, double y1, double x2, double y2, double x, double y) => new('C', [x1, y1, x2, y2, x, y]);
    private static readonly IconShape.Op Z = new('Z', []);

    /// <summary>
    /// A stroked shape carries its line width; a filled one carries 0.
    /// </summary>
    private static IconShape Stroke(double width, params IconShape.Op[] ops) => new(ops, false, width);
    private static IconShape Fill(params IconShape.Op[] ops) => new(ops, true, 0);

    // An ellipse through four cubic arcs (0.552 of the radius puts the handles on the circle).
    private static IconShape.Op[] Ellipse(double cx, double cy, double rx, double ry)
    {
        // Handle offsets: for rx 92, kx = 50.784. Each C runs one quarter, from (cx+rx, cy) to
        // (cx, cy+ry), round to (cx-rx, cy), (cx, cy-ry) and back to the start.
        double kx = rx * 0.552, ky = ry * 0.552;
        return
        [
            M(cx + rx, cy),
            C(cx + rx, cy + ky, cx + kx, cy + ry, cx, cy + ry),
            C(cx - kx, cy + ry, cx - rx, cy + ky, cx - rx, cy),
            C(cx - rx, cy - ky, cx - kx, cy - ry, cx, cy - ry),
            C(cx + kx, cy - ry, cx + rx, cy - ky, cx + rx, cy),
            Z,
        ];
    }

    /// <summary>
    /// Keys match exactly, case included, so Find("Rect") gives null. Some glyphs combine shapes:
    /// the arrow is a stroked shaft plus a filled head, and measureCount three filled circles of
    /// radius 32.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<IconShape>> Glyphs = new()
    {
        ["select"] = [Fill(M(72, 32), L(72, 216), L(116, 172), L(148, 236), L(176, 222), L(144, 160), L(204, 160), Z)],
        ["rect"] = [Stroke(20, M(40, 64), L(216, 64), L(216, 192), L(40, 192), Z)],
        ["ellipse"] = [Stroke(20, Ellipse(128, 128, 92, 68))],
        ["line"] = [Stroke(20, M(48, 208), L(208, 48))],
        ["arrow"] = [Stroke(20, M(48, 208), L(200, 56)), Fill(M(216, 40), L(200, 120), L(136, 56), Z)],
        ["polyline"] = [Stroke(20, M(36, 196), L(100, 84), L(156, 164), L(220, 60))],
        ["polygon"] = [Stroke(20, M(128, 36), L(220, 104), L(184, 212), L(72, 212), L(36, 104), Z)],
        ["pen"] = [Stroke(20, M(36, 180), C(76, 60, 112, 60, 128, 128), C(144, 196, 180, 196, 220, 76))],
        ["text"] = [Stroke(24, M(56, 56), L(200, 56)), Stroke(24, M(128, 56), L(128, 212))],
        ["measureLength"] = [Stroke(16, M(40, 128), L(216, 128)), Stroke(16, M(40, 88), L(40, 168)), Stroke(16, M(216, 88), L(216, 168))],
        ["measureArea"] = [Fill(M(48, 72), L(200, 48), L(216, 200), L(64, 208), Z)],
        ["measureCount"] = [Fill(Ellipse(84, 88, 32, 32)), Fill(Ellipse(172, 88, 32, 32)), Fill(Ellipse(128, 176, 32, 32))],
    };

    /// <summary>The tool's glyph, or null when it has none.</summary>
    public static IReadOnlyList<IconShape>? Find(string id) => Glyphs.TryGetValue(id, out var shapes) ? shapes : null;
}
