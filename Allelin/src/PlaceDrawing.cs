using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Placing a DXF or SVG drawing on the sheet as linework. The renderer reads the
/// drawing at the given address.
/// </summary>
internal static class PlaceDrawing
{
    public const string MenuTitle = "Place Drawing…";
    public const string ToolTip =
        "Lay a DXF or SVG drawing over this sheet as linework you can snap to, at real size through the sheet's scale";
    public const string DialogTitle = "Place Drawing";
    public const string FilterName = "DXF and SVG drawings";

    /// <summary>The patterns the file dialog is filtered to.</summary>
    public static readonly string[] Patterns = ["*.dxf", "*.svg"];

    /// <summary>Reads the drawing's size and whether it must be asked for.</summary>
    public const string ProbeBody = "return await window.allelin.placed.probeDrawing(url, name)";

    /// <summary>Places the drawing. Options: <c>name</c>, <c>width</c>, <c>atClient</c>.</summary>
    public const string PlaceBody = "return await window.allelin.placed.placeDrawing(url, options)";

    /// <summary>Matches the <c>function</c> member of a rejection from the renderer.</summary>
    public const string Function = "placed.probeDrawing";

    /// <summary>Label, placeholder and title of the width dialog.</summary>
    public const string WidthLabel = "Real width:";
    public const string WidthPlaceholder = "12 m or 40'-0\"";
    public const string PlacedTitle = "Drawing placed";

    /// <summary>Probe arguments.</summary>
    public static JsonObject ProbeArgs(string url, string name) =>
        new() { ["url"] = url, ["name"] = name };

    /// <summary>
    /// Place arguments. A width is sent only when one was given: empty falls to fitting the
    /// file to the sheet.
    /// </summary>
    public static JsonObject PlaceArgs(
        string url, string name, string? width, double? x = null, double? y = null)
    {
        JsonObject options = new() { ["name"] = name };

        // A blank or whitespace-only width is left out, which makes the renderer fit the drawing
        // to the sheet.
        if (!string.IsNullOrWhiteSpace(width))
        {
            // The width goes as the trimmed text, such as "12 m". It is not parsed here.
            options["width"] = width.Trim();
        }

        // Both coordinates must be given. One alone is ignored.
        if (x is double px && y is double py)
        {
            options["atClient"] = new JsonArray { px, py };
        }

        return new JsonObject { ["url"] = url, ["options"] = options };
    }

    /// <summary>Reads a probe.</summary>
    public static Probe? ParseProbe(JsonElement value)
    {
        try
        {
            // The reply is read the same way whether it arrives as an object or as a JSON string
            // holding one.
            string? text = value.ValueKind == JsonValueKind.String
                ? value.GetString() : value.GetRawText();

            if (string.IsNullOrEmpty(text) || JsonNode.Parse(text) is not JsonObject root)
            {
                return null;
            }

            // Only a literal JSON true counts. A string "true" or 1 leaves it false.
            bool needs = root["needsSize"]?.GetValueKind() == JsonValueKind.True;
            JsonObject? sheet = root["sheet"] as JsonObject;

            bool calibrated = sheet is not null
                && sheet["calibrated"]?.GetValueKind() == JsonValueKind.True;

            // The width is asked only when the drawing needs a size and the sheet is calibrated. A
            // missing or non-string sizeText becomes an empty string.
            return new Probe(
                (root["sizeText"] as JsonValue) is { } t
                && t.TryGetValue<string>(out string? size)
                    ? size
                    : "",
                needs && calibrated);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The note the renderer sends when the drawing was placed without its size being asked:
    /// how it was given to fit.
    /// </summary>
    public static string? PlacedNote(JsonElement value)
    {
        try
        {
            string? text = value.ValueKind == JsonValueKind.String
                ? value.GetString() : value.GetRawText();

            // An empty or missing note is returned as null, so nothing is shown.
            return !string.IsNullOrEmpty(text)
                && JsonNode.Parse(text) is JsonObject root
                && (root["note"] as JsonValue) is { } v
                && v.TryGetValue<string>(out string? note)
                && note.Length > 0
                    ? note
                    : null;
        }
        catch (JsonException)
        {
            // Malformed text gives no note rather than an error.
            return null;
        }
    }

    /// <summary>
    /// The dialog's heading: the drawing's name, what it was given as, and that its width
    /// is asked for.
    /// </summary>
    public static string WidthPrompt(string file, string sizeText) =>
        $"\"{file}\" is {sizeText} and has no real size. Type its real width to place it at real size on this sheet, or leave it empty to fit it to the sheet.";

    /// <summary>Title of the failure dialog after a file is dropped.</summary>
    public static string FailedTitle(string file) => "Couldn't place \"" + file + "\"";

    /// <summary>Probe result.</summary>
    public sealed record Probe(string SizeText, bool AskWidth);
}
