namespace Allelin;

using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// A saved annotation setup: the tool to set, its style (stroke, fill,
/// color…), and the tool's own preset options. Applying one runs the page's
/// setStyle and setTool with the options object built in C#.
/// </summary>
sealed class ToolPreset
{
    /// <summary>
    /// Built only by Parse and WithName, so every preset names a tool that creates markups.
    /// </summary>
    ToolPreset(JsonObject json)
    {
        Root = json;
        var name = Markup.Text(json, "name");
        // A preset with an empty name shows its tool's type instead.
        Name = name is { Length: > 0 } ? name : Type(json);
        ToolName = Type(json);
        Style = json["style"] as JsonObject;
        Preset = json["preset"] as JsonObject;
        Set = Markup.Text(json, "set").Trim();
    }

    JsonObject Root { get; }
    public string Name { get; }
    public string ToolName { get; }
    public JsonObject? Style { get; }
    public JsonObject? Preset { get; }
    public string Set { get; }

    /// <summary>The saved JSON.</summary>
    public string Json => Root.ToJsonString(null);

    static string Type(JsonObject o) => Markup.Text(o, "type");

    public static ToolPreset? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // Anything but an object naming such a tool gives null, and so does JSON that doesn't
            // parse.
            if (JsonNode.Parse(json) is JsonObject o && Tools.Find(Type(o)) is { Creates: true }) return new(o);
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>
    /// A copy under a new name; with no name given, a preset that has none
    /// takes its tool's.
    /// </summary>
    public ToolPreset WithName(string? name)
    {
        // The clone lets the renamed copy change its JSON without touching this preset's.
        var copy = (JsonObject)Root.DeepClone()!;
        if (!string.IsNullOrWhiteSpace(name)) copy["name"] = name.Trim();
        // A preset that had no name is never left without one: its tool's name stands in.
        else if (Markup.Text(copy, "name").Length == 0) copy["name"] = Name.Length > 0 ? Name : "Tool";
        return new ToolPreset(copy);
    }

    /// <summary>Whether the preset's options carry text contents.</summary>
    public bool HasText => Preset is { } p && Markup.Text(p, "contents").Length > 0;

    /// <summary>
    /// The script that applies the preset: it clears the selection, sets the
    /// style, then sets the tool with its preset options, sticky or not.
    /// </summary>
    public string ApplyScript(bool sticky = true)
    {
        var script = Js.Statement("select", new JsonArray());
        if (Style is not null) script += Js.Statement("setStyle", Style);
        // Preset is cloned because a JSON node can have only one parent; adding it directly would
        // fail.
        script += Js.Statement("setTool", ToolName, new JsonObject
        {
            ["preset"] = Preset?.DeepClone() ?? new JsonObject(),
            ["sticky"] = sticky
        });
        // The script's last value is a plain number rather than the result of setTool.
        return script + " 0";
    }

    /// <summary>
    /// The stroke colour is used first, then the colour.
    /// </summary>
    public string? SwatchStroke => Styles.Colour(Style?["stroke"]) ?? Styles.Colour(Style?["color"]);
    public string? SwatchFill => Styles.Colour(Style?["fill"]);

    /// <summary>
    /// A small swatch for the preset: a square outline in the stroke (or color)
    /// style, filled in the fill at partial opacity. The GTK view puts the bytes
    /// in a small texture.
    /// </summary>
    public byte[] SwatchRgba(int size, (int r, int g, int b) ink)
    {
        // Size is clamped to 4 to 256 pixels, so at most 256 × 256 × 4 = 262,144 bytes.
        size = Math.Clamp(size, 4, 256);
        var rgba = new byte[size * size * 4];
        var shade = Styles.Rgb(SwatchStroke) ?? ink;
        var back = Styles.Rgb(SwatchFill);
        // At size 20, inset and stroke are both 2. Pixels 2 to 17 form the square: a 2-pixel ring
        // in the stroke shade, and the inside in the fill at 153/255, about 60%.
        var inset = Math.Max(1, size / 10);
        var stroke = Math.Max(1, size / 7);
        for (var yy = 0; yy < size; yy++)
            for (var xx = 0; xx < size; xx++)
            {
                // How far inside the square's edge the pixel is: near the edge, the stroke; further in, the fill.
                var d = Math.Min(Math.Min(xx - inset, yy - inset),
                    Math.Min(size - 1 - inset - xx, size - 1 - inset - yy));
                // Pixels outside the inset stay fully transparent, all zero.
                if (d < 0) continue;
                var i = (yy * size + xx) * 4;
                if (d < stroke) Put(rgba, i, shade, 255);
                else if (back is { } b) Put(rgba, i, b, 153);
            }
        return rgba;
    }

    static void Put(byte[] px, int o, (int r, int g, int b) c, int alpha)
    {
        // Bytes go in R, G, B, A order; the cast keeps only the low byte, so components are
        // expected in 0 to 255.
        px[o] = (byte)c.r;
        px[o + 1] = (byte)c.g;
        px[o + 2] = (byte)c.b;
        px[o + 3] = (byte)alpha;
    }
}
