using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// A markup or tool style object read as typed values, each with the value the inspector shows
/// when the style leaves it out. Colours stay null when unset (no fill, no own hatch colour…).
/// </summary>
internal sealed record StyleView
{
    public string? Stroke { get; init; }
    public string? Fill { get; init; }
    public double Width { get; init; } = 2;
    public double Opacity { get; init; } = 1;
    public double FontSize { get; init; } = 12;
    public string Align { get; init; } = "left";
    public string Valign { get; init; } = "top";
    public double Margin { get; init; } = 4;
    /// <summary>On unless the style holds an explicit false.</summary>
    public bool Border { get; init; } = true;
    public double CloudIntensity { get; init; } = 1;
    /// <summary>Whether the style says anything about bold at all.</summary>
    public bool BoldGiven { get; init; }
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public bool Underline { get; init; }
    public bool Strike { get; init; }
    /// <summary>The hatch pattern, null for none.</summary>
    public string? Hatch { get; init; }
    public double HatchScale { get; init; } = 1;
    public double HatchAngle { get; init; } = 45;
    public double HatchWidth { get; init; } = 1;
    public string? HatchColor { get; init; }
    public string CountShape { get; init; } = "circle";
    /// <summary>The count symbol's size in points; null: from the line width.</summary>
    public double? CountSize { get; init; }
    public bool CountNumbers { get; init; }
    /// <summary>The text's line spacing; null: the font's own.</summary>
    public double? LineHeight { get; init; }

    public static StyleView From(JsonObject? style)
    {
        var s = style ?? new JsonObject();
        var d = new StyleView();
        return new StyleView
        {
            Stroke = Text(s, "stroke"),
            Fill = Text(s, "fill"),
            Width = Number(s, "width") ?? d.Width,
            Opacity = Number(s, "opacity") ?? d.Opacity,
            FontSize = Number(s, "fontSize") ?? d.FontSize,
            Align = Text(s, "align") ?? d.Align,
            Valign = Text(s, "valign") ?? d.Valign,
            Margin = Number(s, "margin") ?? d.Margin,
            Border = Flag(s, "border") ?? true,
            CloudIntensity = Number(s, "cloudIntensity") ?? d.CloudIntensity,
            BoldGiven = s["bold"] is JsonValue,
            Bold = Flag(s, "bold") ?? false,
            Italic = Flag(s, "italic") ?? false,
            Underline = Flag(s, "underline") ?? false,
            Strike = Flag(s, "strike") ?? false,
            Hatch = Text(s, "hatch") is { } hatch && hatch != "none" ? hatch : null,
            HatchScale = Number(s, "hatchScale") ?? d.HatchScale,
            HatchAngle = Number(s, "hatchAngle") ?? d.HatchAngle,
            HatchWidth = Number(s, "hatchWidth") ?? d.HatchWidth,
            HatchColor = Text(s, "hatchColor"),
            CountShape = Text(s, "countShape") ?? d.CountShape,
            CountSize = Number(s, "countSize"),
            CountNumbers = Flag(s, "countNumbers") ?? false,
            LineHeight = Number(s, "lineHeight"),
        };
    }

    /// <summary>The style object again (what <see cref="From"/> reads): unset colours, hatch, count size,
    /// line height and a bold never given stay out.</summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["width"] = Width, ["opacity"] = Opacity, ["fontSize"] = FontSize, ["align"] = Align, ["valign"] = Valign,
            ["margin"] = Margin, ["border"] = Border, ["cloudIntensity"] = CloudIntensity, ["italic"] = Italic,
            ["underline"] = Underline, ["strike"] = Strike, ["hatchScale"] = HatchScale, ["hatchAngle"] = HatchAngle,
            ["hatchWidth"] = HatchWidth, ["countShape"] = CountShape, ["countNumbers"] = CountNumbers,
        };
        if (Stroke != null) o["stroke"] = Stroke;
        if (Fill != null) o["fill"] = Fill;
        if (BoldGiven) o["bold"] = Bold;
        if (Hatch != null) o["hatch"] = Hatch;
        if (HatchColor != null) o["hatchColor"] = HatchColor;
        if (CountSize is { } size) o["countSize"] = size;
        if (LineHeight is { } height) o["lineHeight"] = height;
        return o;
    }

    // Blank text counts as unset.
    private static string? Text(JsonObject s, string key) =>
        s[key] is JsonValue v && v.TryGetValue(out string? t) && !string.IsNullOrWhiteSpace(t) ? t : null;

    private static double? Number(JsonObject s, string key) =>
        s[key] is JsonValue v && v.TryGetValue(out double n) && double.IsFinite(n) ? n : null;

    private static bool? Flag(JsonObject s, string key) =>
        s[key] is JsonValue v && v.TryGetValue(out bool b) ? b : null;
}
