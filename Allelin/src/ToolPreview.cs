/*
 * Turns a stored tool entry into the shapes of its preview. It reads the entry's type, style and
 * preset, keeps only colours and numbers that parse and clamps them, then picks a picture by
 * matching parts of the lowercased type in a fixed order. The width and height passed in set only
 * the frame's proportions, never its width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The Tool Chest manager's picture of a tool: what a markup made with it looks like, as shapes in
/// a frame 160 pixels wide (the height follows the preview's own proportions), drawn in the tool's
/// stroke, fill, width and dash.
/// </summary>
internal static class ToolPreview
{
    public const double FrameWidth = 160;

    public static IReadOnlyList<PreviewShape> Layout(JsonObject entry, int width, int height)
    {
        // For width 320 and height 120, h = 160 × 120 / 320 = 60; if either is not positive, h is
        // 80.
        double w = FrameWidth, h = width > 0 && height > 0 ? FrameWidth * height / width : FrameWidth / 2;
        string type = Text(entry, "type").ToLowerInvariant();
        var style = entry["style"] as JsonObject ?? new JsonObject();
        var preset = entry["preset"] as JsonObject ?? new JsonObject();
        string? stroke = Colour(style, "stroke") ?? Colour(style, "color");
        string? fill = Colour(style, "fill");
        // Width defaults to 2 and is held to 0.5–8; opacity defaults to 1, is held to 0.1–1, and
        // is used only for fill, at half strength.
        double line = Math.Clamp(Number(style, "width") ?? 2, 0.5, 8);
        double opacity = Math.Clamp(Number(style, "opacity") ?? 1, 0.1, 1);
        // A dash is kept only with exactly two items; an item that isn't a number becomes 0.
        double[]? dash = style["dash"] is JsonArray d && d.Count == 2
            ? d.Select(n => n is JsonValue v && v.TryGetValue(out double x) ? x : 0).ToArray() : null;
        // The markup takes the middle of the frame with a margin all round.
        double mx = w * 0.15, my = h * 0.2, bw = w - 2 * mx, bh = h - 2 * my;
        // With w 160 and h 60: mx 24, my 12, bw 112, bh 36. Without a valid stroke colour the
        // outline is #E00000.
        PreviewShape Box(PreviewKind kind) => new(kind, mx, my, bw, bh)
        {
            Stroke = stroke ?? "#E00000", Fill = fill, FillOpacity = fill is null ? 1 : 0.5 * opacity, LineWidth = line, Dash = dash,
        };

        if (type == "stamp")
        {
            // The picture must hold a comma after its first character; the base64 after the first
            // comma is decoded, and on bad base64 the drawn stamp below is used.
            if (Text(preset, "picture") is { Length: > 0 } picture && picture.IndexOf(',') is var comma and > 0)
            {
                try { return [new PreviewShape(PreviewKind.Image, mx, my, bw, bh) { ImageBytes = Convert.FromBase64String(picture[(comma + 1)..]) }]; }
                catch (FormatException) { }
            }
            var stamp = preset["stamp"] as JsonObject;
            // Title and colour come from the preset's stamp object when there is one; the colour
            // then falls back to the stroke, then #D32F2F.
            string title = stamp is not null ? Text(stamp, "title") : Text(entry, "name");
            string colour = (stamp is not null ? Colour(stamp, "colour") : null) ?? stroke ?? "#D32F2F";
            return
            [
                Box(PreviewKind.RoundRect) with { Stroke = colour, Fill = null },
                new PreviewShape(PreviewKind.Text, mx, my, bw, bh) { Text = title, Color = colour, Bold = true, FontSize = 14, Align = "center", VAlign = "middle" },
            ];
        }
        // The first match wins, so order matters: "measurearea" contains "area" and draws a
        // polygon, not the measuring line below.
        if (type.Contains("text") || type.Contains("callout") || type.Contains("note"))
        {
            string contents = Text(preset, "contents") is { Length: > 0 } c ? c : "Text";
            return
            [
                Box(PreviewKind.Rect),
                new PreviewShape(PreviewKind.Text, mx + 4, my, bw - 8, bh)
                {
                    Text = contents, Color = Colour(style, "color") ?? stroke ?? "#000000",
                    FontSize = Math.Clamp(Number(style, "fontSize") ?? 12, 6, 24), VAlign = "middle",
                },
            ];
        }
        if (type.Contains("ellipse") || type.Contains("circle")) return [Box(PreviewKind.Ellipse)];
        // An uneven four-point closed outline inside the box, keeping the tool's fill.
        if (type.Contains("polygon") || type.Contains("area"))
            return [Box(PreviewKind.Polyline) with { Closed = true, Points = [(mx, my + bh), (mx + bw * 0.3, my), (mx + bw, my + bh * 0.3), (mx + bw * 0.8, my + bh)] }];
        if (type.Contains("line") || type.Contains("arrow") || type.Contains("pen") || type.Contains("length")
            || type.Contains("distance") || type.Contains("measure") || type.Contains("dimension"))
            return [Box(PreviewKind.Polyline) with { Fill = null, Points = [(mx, my + bh), (mx + bw, my)] }];
        // Any other type, the empty one included, draws a plain rectangle.
        return [Box(PreviewKind.Rect)];
    }

    /// <summary>
    /// "" when the key is missing or not a string.
    /// </summary>
    private static string Text(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    /// <summary>
    /// Only a seven-character string starting with '#' passes, so "#FFF" or "red" fall back to the
    /// defaults.
    /// </summary>
    private static string? Colour(JsonObject o, string key) => Text(o, key) is { Length: 7 } c && c[0] == '#' ? c : null;

    /// <summary>
    /// Null for a missing or non-numeric value and for NaN or infinity.
    /// </summary>
    private static double? Number(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue(out double d) && double.IsFinite(d) ? d : null;
}
