using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// What a print job is set to: the sheets, markups and summary, form fields, scaling and
/// tiling, the paper, colour, sides, printing as images, and copies. Kept per printer.
/// </summary>
internal sealed class PrintChoices
{
    public static readonly IReadOnlyList<int> RasterDpis = [150, 200, 300, 600];

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public PrintSheets Sheets { get; set; } = PrintSheets.Current;
    public string Range { get; set; } = "";
    public bool Markups { get; set; } = true;
    public bool Summary { get; set; }
    public bool Forms { get; set; } = true;
    public PrintScale Scale { get; set; } = PrintScale.Fit;
    public double Percent { get; set; } = 100;
    public bool Tile { get; set; }
    public bool AutoRotate { get; set; } = true;
    public string Paper { get; set; } = PrintPaper.System;
    public PrintColour Colour { get; set; } = PrintColour.Colour;
    public PrintDuplex Duplex { get; set; } = PrintDuplex.Off;
    public bool Raster { get; set; }
    public int RasterDpi { get; set; } = 300;
    public int Copies { get; set; } = 1;

    public PrintChoices Clone() => (PrintChoices)MemberwiseClone();

    public JsonObject ToJson() => JsonSerializer.SerializeToNode(this) as JsonObject ?? [];

    /// <summary>Stored choices; defaults for what is missing or unreadable.</summary>
    public static PrintChoices FromJson(JsonObject? json)
    {
        if (json is null) return new PrintChoices();
        try { return json.Deserialize<PrintChoices>(Json) ?? new PrintChoices(); }
        catch (Exception e) when (e is JsonException or NotSupportedException) { return new PrintChoices(); }
    }
}
