using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Markup styles as the page keeps them (<c>{ stroke, color, fill, width, opacity, fontSize, align,
/// valign, … }</c>): each tool's base look, merging a look from its layers (base, the user's
/// default, a preset), and reading its values.
/// </summary>
internal static class Styles
{
    public static readonly string[] Aligns = ["left", "center", "right"];
    public static readonly string[] Valigns = ["top", "middle", "bottom"];

    private const string Red = "#E00000";

    /// <summary>The look a tool starts from before any default or preset is laid over it (numbers
    /// as doubles, as the options row and the inspector read them).</summary>
    public static JsonObject ToolBase(string tool) => tool switch
    {
        "text" or "textbox" => new() { ["color"] = "#000000", ["fontSize"] = 12d, ["align"] = "left", ["valign"] = "top", ["margin"] = 4d, ["border"] = false },
        "callout" => new() { ["stroke"] = Red, ["color"] = "#000000", ["width"] = 1d, ["fontSize"] = 12d, ["align"] = "left", ["valign"] = "top", ["margin"] = 4d },
        "highlight" or "highlighter" => new() { ["stroke"] = "#FFEB3B", ["color"] = "#FFEB3B", ["width"] = 12d, ["opacity"] = 0.4 },
        "pen" => new() { ["stroke"] = Red, ["width"] = 2d, ["opacity"] = 1d },
        "cloud" or "revcloud" => new() { ["stroke"] = Red, ["width"] = 2d, ["opacity"] = 1d, ["cloud"] = true },
        "measureArea" or "polygon" or "measureVolume" => new() { ["stroke"] = Red, ["fill"] = "#FFCDD2", ["width"] = 2d, ["opacity"] = 1d },
        "measureCount" => new() { ["stroke"] = Red, ["color"] = Red, ["width"] = 2d, ["countShape"] = "circle" },
        "stamp" => new() { ["stroke"] = "#D32F2F", ["color"] = "#D32F2F", ["width"] = 2d },
        _ => new() { ["stroke"] = Red, ["width"] = 2d, ["opacity"] = 1d },
    };

    /// <summary>The layers laid over one another, later ones winning key by key; missing layers are skipped.</summary>
    public static JsonObject Merge(params JsonObject?[] layers)
    {
        var merged = new JsonObject();
        foreach (var layer in layers)
        {
            if (layer is null) continue;
            foreach (var (key, value) in layer) merged[key] = value?.DeepClone();
        }
        return merged;
    }

    /// <summary>"#RRGGBB" (or "#RGB") as its three components; null for anything else.</summary>
    public static (int r, int g, int b)? Rgb(string? hex)
    {
        string h = (hex ?? "").Trim();
        if (h.Length == 4 && h[0] == '#') h = "#" + string.Concat(h[1], h[1], h[2], h[2], h[3], h[3]);
        if (h.Length != 7 || h[0] != '#' || !int.TryParse(h.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int v))
            return null;
        return ((v >> 16) & 0xFF, (v >> 8) & 0xFF, v & 0xFF);
    }

    /// <summary>A colour value as "#RRGGBB"; null when the node holds none that reads.</summary>
    public static string? Colour(JsonNode? node) =>
        Text(node) is { Length: > 0 } s && Rgb(s) is var (r, g, b) ? Hex(r, g, b) : null;

    /// <summary>Three components as "#RRGGBB".</summary>
    public static string Hex(int r, int g, int b) => $"#{r:X2}{g:X2}{b:X2}";

    /// <summary>A string value; empty for anything else.</summary>
    public static string Text(JsonNode? node) => node is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    /// <summary>A number value; null for anything else.</summary>
    public static double? Number(JsonNode? node) => node is JsonValue v && v.TryGetValue(out double d) ? d : null;

    /// <summary>
    /// Reads a stored style: null and the object when it is one, else why not (a blank store
    /// holds none). Colours must read as colours and numbers must be finite.
    /// </summary>
    public static string? Validate(string json, out JsonObject? style)
    {
        style = null;
        if (string.IsNullOrWhiteSpace(json)) return "No style is stored.";
        JsonNode? node;
        try { node = JsonNode.Parse(json); }
        catch (JsonException ex) { return ex.Message; }
        if (node is not JsonObject o) return "A style is a JSON object.";
        foreach (var (key, value) in o)
        {
            if (key is "stroke" or "color" or "fill" or "hatchColor" && value is not null && Text(value) is not ("" or "none") && Colour(value) is null)
                return $"“{key}” isn't a colour.";
            if (value is JsonValue v && v.TryGetValue(out double d) && !double.IsFinite(d))
                return $"“{key}” isn't a number.";
        }
        style = o;
        return null;
    }
}
