using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Stamps: the library the drawing view ships (window.allelin.stampLibrary()), the user's own
/// stamps kept in the Tool Chest, the Create Stamp choices (fields, shapes, colours), pictures and
/// PDF pages made into stamps, and a placed stamp's template (<c>markup.stamp</c>:
/// <c>{ title, subtitle, shape, fields, colour }</c>) with the patches the inspector sends for it.
/// A stamp tool entry is <c>{ type: 'stamp', name, style, preset: { stamp | picture | pdf } }</c>.
/// </summary>
internal static class Stamps
{
    /// <summary>The fields a text stamp can ask for each time it is placed.</summary>
    public static readonly IReadOnlyList<StampChoice> Fields =
    [
        new("date", "Date"), new("time", "Time"), new("author", "Author"),
        new("file", "File"), new("sheet", "Sheet"), new("page", "Page"),
    ];

    public static readonly IReadOnlyList<StampChoice> Shapes =
    [
        new("box", "Box"), new("rounded", "Rounded Box"), new("double", "Double Box"), new("oval", "Oval"), new("none", "No Border"),
    ];

    public const int DefaultShapeIndex = 1;

    /// <summary>The colours a text stamp can take: title and "#RRGGBB".</summary>
    public static readonly IReadOnlyList<(string, string)> Colours =
    [
        ("Red", "#D32F2F"), ("Green", "#2E7D32"), ("Blue", "#1565C0"), ("Orange", "#EF6C00"), ("Black", "#212121"),
    ];

    public const int DefaultColourIndex = 0;

    /// <summary>A picture is at most this box, three to two, in pixels.</summary>
    public const int PictureWidth = 900, PictureHeight = 600;

    /// <summary>Below this lightness white paper is never cut away, whatever the threshold says.</summary>
    public const double CutoutFloor = 150;

    /// <summary>PDF pages are counted from 1; the first is made into a stamp unless another is chosen.</summary>
    public const int DefaultPdfPage = 1;

    private static List<ToolPreset> _library = new();

    /// <summary>The drawing view's stamps, once a document has listed them.</summary>
    public static IReadOnlyList<ToolPreset> Library => _library;

    /// <summary>Takes the library from stampLibrary()'s JSON (an array of stamp entries, or a string holding one).</summary>
    public static void SetLibrary(string json)
    {
        var list = new List<ToolPreset>();
        try
        {
            JsonNode? node = JsonNode.Parse(json);
            if (node is JsonValue v && v.TryGetValue(out string? inner)) node = JsonNode.Parse(inner);
            if (node is JsonArray entries)
                foreach (var entry in entries)
                    if (ToolPreset.Parse(entry is JsonValue s && s.TryGetValue(out string? text) ? text : entry?.ToJsonString()) is { } preset
                        && preset.ToolName == "stamp")
                        list.Add(preset);
        }
        catch (JsonException) { }
        _library = list;
    }

    /// <summary>The stamps among the Tool Chest's entries, with their place in it.</summary>
    public static IReadOnlyList<(int Index, ToolPreset Preset)> Custom(IReadOnlyList<string> entries) =>
        entries.Select((json, i) => (i, ToolPreset.Parse(json)))
            .Where(x => x.Item2 is { ToolName: "stamp" })
            .Select(x => (x.i, x.Item2!))
            .ToList();

    public static bool IsPicture(ToolPreset preset) => preset.Preset?["picture"] is not null;

    public static bool IsPdf(ToolPreset preset) => preset.Preset?["pdf"] is not null;

    public static bool IsPdfPath(string path) => string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>Where to look for stamp pictures: the folder last used while it exists, else the Pictures folder, else home.</summary>
    public static string PictureFolder(string? stored)
    {
        if (!string.IsNullOrEmpty(stored) && Directory.Exists(stored)) return stored;
        string pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        return pictures.Length > 0 && Directory.Exists(pictures) ? pictures : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }

    /// <summary>The size a picture is scaled to: inside the stamp box, its shape kept, never enlarged.</summary>
    public static (int Width, int Height) PictureFit(int width, int height)
    {
        if (width <= 0 || height <= 0) return (Math.Max(1, width), Math.Max(1, height));
        double scale = Math.Min(1, Math.Min((double)PictureWidth / width, (double)PictureHeight / height));
        return (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
    }

    /// <summary>
    /// A picture made into a stamp: with <paramref name="transparent"/>, pixels lighter than the
    /// threshold (never below <see cref="CutoutFloor"/>) become see-through paper; trimmed to what
    /// is left. Null when the pixels don't make a picture or nothing is left.
    /// </summary>
    public static SignaturePicture? Picture(byte[] rgba, int width, int height, bool transparent, int threshold)
    {
        if (width <= 0 || height <= 0 || rgba.Length < width * height * 4) return null;
        var pixels = (byte[])rgba.Clone();
        if (transparent)
        {
            int cut = Math.Clamp(threshold, (int)CutoutFloor, 255);
            for (int i = 0; i + 3 < pixels.Length; i += 4)
                if (pixels[i] >= cut && pixels[i + 1] >= cut && pixels[i + 2] >= cut) pixels[i + 3] = 0;
        }
        var picture = new SignaturePicture(pixels, width, height).Trimmed();
        return picture.Pixels.Where((_, i) => i % 4 == 3).Any(a => a != 0) ? picture : null;
    }

    /// <summary>A picture stamp's tool entry; null without a name.</summary>
    public static ToolPreset? PictureEntry(string name, byte[] png, double aspect)
    {
        if (name.Trim().Length == 0 || png.Length == 0) return null;
        return ToolPreset.Parse(new JsonObject
        {
            ["type"] = "stamp",
            ["name"] = name.Trim(),
            ["preset"] = new JsonObject
            {
                ["picture"] = "data:image/png;base64," + Convert.ToBase64String(png),
                ["aspect"] = aspect,
            },
        }.ToJsonString());
    }

    /// <summary>A text stamp's tool entry: its title, subtitle, the fields asked when it is placed, its shape and colour; null without a title.</summary>
    public static ToolPreset? NewEntry(string title, string subtitle, IReadOnlyList<string> fields, string shape, string colour)
    {
        if (title.Trim().Length == 0) return null;
        return ToolPreset.Parse(new JsonObject
        {
            ["type"] = "stamp",
            ["name"] = title.Trim(),
            ["style"] = new JsonObject { ["stroke"] = colour, ["color"] = colour },
            ["preset"] = new JsonObject
            {
                ["stamp"] = new JsonObject
                {
                    ["title"] = title.Trim(),
                    ["subtitle"] = subtitle.Trim(),
                    ["fields"] = new JsonArray(fields.Select(f => (JsonNode)f).ToArray()),
                    ["shape"] = shape,
                    ["colour"] = colour,
                },
            },
        }.ToJsonString());
    }

    /// <summary>A made stamp under the name typed for it; null without a name.</summary>
    public static ToolPreset? Renamed(ToolPreset entry, string name) =>
        name.Trim().Length == 0 ? null : entry.WithName(name);

    // -- PDF stamps -----------------------------------------------------------------------

    /// <summary>A PDF page made into a stamp: its tool entry, the page made (from 1), the file's pages, and a PNG preview.</summary>
    public sealed record PdfStamp(ToolPreset Entry, int Page, IReadOnlyList<PdfPage> Pages, byte[]? Picture)
    {
        public int PageCount => Pages.Count;
    }

    public sealed record PdfPage(int Page);

    /// <summary>The arguments of pdfStampEntry(url, options).</summary>
    public static JsonObject PdfArgs(string url, int page, string name) =>
        new() { ["url"] = url, ["options"] = new JsonObject { ["page"] = page, ["name"] = name } };

    /// <summary>
    /// Reads pdfStampEntry's answer, <c>{ entry, page, pages, picture }</c> (or a string holding it):
    /// the entry must be a stamp, pages is the file's page count, picture a PNG as base64 or a data URL.
    /// </summary>
    public static PdfStamp? ParsePdfStamp(JsonElement value)
    {
        try
        {
            string? text = value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
            if (string.IsNullOrEmpty(text) || JsonNode.Parse(text) is not JsonObject root) return null;
            string? entryJson = root["entry"] switch
            {
                JsonObject o => o.ToJsonString(),
                JsonValue s when s.TryGetValue(out string? t) => t,
                _ => null,
            };
            if (ToolPreset.Parse(entryJson) is not { ToolName: "stamp" } entry) return null;
            int count = root["pages"] is JsonValue c && c.TryGetValue(out int n) ? Math.Max(1, n) : 1;
            int page = root["page"] is JsonValue p && p.TryGetValue(out int made) ? Math.Clamp(made, 1, count) : DefaultPdfPage;
            byte[]? picture = null;
            if (root["picture"] is JsonValue pv && pv.TryGetValue(out string? data) && data.Length > 0)
            {
                int comma = data.StartsWith("data:", StringComparison.Ordinal) ? data.IndexOf(',') : -1;
                try { picture = Convert.FromBase64String(data[(comma + 1)..]); }
                catch (FormatException) { picture = null; }
            }
            return new PdfStamp(entry, page, Enumerable.Range(1, count).Select(i => new PdfPage(i)).ToList(), picture);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Where a page sits in the stamp's page list; −1 when it isn't there.</summary>
    public static int IndexOfPdfPage(PdfStamp stamp, int page) => stamp.Pages.ToList().FindIndex(p => p.Page == page);

    /// <summary>The page at a place in the page list; the default page for a place past its end.</summary>
    public static int PdfPageAt(PdfStamp stamp, uint index) => index < stamp.Pages.Count ? stamp.Pages[(int)index].Page : DefaultPdfPage;

    /// <summary>A page list caption, place <paramref name="index"/> counted from 0.</summary>
    public static string PageTitle(int index, int pages) => $"Page {index + 1} of {pages}";

    // -- A placed stamp -------------------------------------------------------------------

    /// <summary>The stamp template a markup carries; null for any other markup.</summary>
    public static JsonObject? Template(JsonObject markup) => markup["stamp"] as JsonObject;

    public static string TitleOf(JsonObject stamp) => Text(stamp, "title");

    public static string SubtitleOf(JsonObject stamp) => Text(stamp, "subtitle");

    public static int ShapeOf(JsonObject stamp) =>
        Shapes.ToList().FindIndex(s => s.Id == Text(stamp, "shape")) is var i and >= 0 ? i : DefaultShapeIndex;

    /// <summary>A title typed in the inspector, trimmed; null when blank, which a stamp can't have.</summary>
    public static string? TitleEdit(string text) => text.Trim() is { Length: > 0 } title ? title : null;

    public static JsonObject TitlePatch(string title) => new() { ["title"] = title };

    /// <summary>Writes a stamp patch into the markup's stamp.</summary>
    public static void Edit(JsonObject markup, JsonObject patch) => Markup.PatchInto(markup, "stamp", patch);

    public static JsonObject SubtitlePatch(string subtitle) => new() { ["subtitle"] = subtitle.Trim() };

    public static JsonObject ShapePatch(int index) => new() { ["shape"] = Shapes[Math.Clamp(index, 0, Shapes.Count - 1)].Id };

    /// <summary>Whether the stamp already holds every value of the patch.</summary>
    public static bool Unchanged(JsonObject stamp, JsonObject patch) =>
        patch.All(kv => JsonNode.DeepEquals(stamp[kv.Key], kv.Value)
                        || (kv.Value is JsonValue v && v.TryGetValue(out string? s) && s.Length == 0 && stamp[kv.Key] is null));

    /// <summary>Update Fields applies to an editable stamp that asks for fields or fills some into its subtitle.</summary>
    public static bool CanRestamp(JsonObject stamp, bool editable) =>
        editable && (stamp["fields"] is JsonArray { Count: > 0 } || SubtitleOf(stamp).Contains('{'));

    private static string Text(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue(out string? s) ? s : "";
}
