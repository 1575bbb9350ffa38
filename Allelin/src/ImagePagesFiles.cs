using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The pictures Insert Image Pages takes: which files, how they are listed, and the
/// item the page is handed for each.</summary>
internal static class ImagePagesFiles
{
    public static readonly IReadOnlyList<string> Patterns = ["*.jpg", "*.jpeg", "*.png", "*.tif", "*.tiff"];

    private static readonly string[] Extensions = [".jpg", ".jpeg", ".png", ".tif", ".tiff"];

    /// <summary>The dropped files that are pictures, in the order dropped.</summary>
    public static List<string> Dropped(IEnumerable<string> paths) =>
        paths.Where(p => Extensions.Contains(Path.GetExtension(p).ToLowerInvariant())).ToList();

    /// <summary>Whether the page reads the file as it is: a JPEG or a PNG.</summary>
    public static bool PageReads(ReadOnlySpan<byte> head) =>
        (head.Length >= 3 && head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF)
        || (head.Length >= 8 && head[..8].SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }));

    public static string ListText(IReadOnlyList<string> files) => files.Count switch
    {
        0 => "No pictures chosen",
        1 => Path.GetFileName(files[0]),
        _ => string.Create(CultureInfo.InvariantCulture, $"{Path.GetFileName(files[0])} and {files.Count - 1} more"),
    };

    /// <summary>One picture for the page: where it is served, the sheet's name, and its
    /// resolution when known.</summary>
    public static JsonObject Item(string url, string file, double? resolution) => new()
    {
        ["url"] = url,
        ["name"] = Path.GetFileNameWithoutExtension(file),
        ["dpi"] = resolution,
    };

    public static string UnreadableTitle(int count) =>
        count == 1 ? "A picture couldn't be read" : string.Create(CultureInfo.InvariantCulture, $"{count} pictures couldn't be read");

    public static string UnreadableBody(IReadOnlyList<string> names, bool othersGoOn) =>
        string.Join(", ", names) + (othersGoOn ? ". The others are added." : ".");
}
