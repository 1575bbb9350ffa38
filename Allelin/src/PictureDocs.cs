using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Pictures opened as documents: which files count, the PDF a picture becomes (beside it,
/// named after it, until it is saved), and what the page opens it with.
/// </summary>
internal static class PictureDocs
{
    public static readonly IReadOnlyList<string> Patterns = ImagePagesFiles.Patterns;

    public static bool IsPicture(string path) =>
        Patterns.Any(p => path.EndsWith(p[1..], StringComparison.OrdinalIgnoreCase));

    public static string UnreadableTitle(string path) => "Couldn't open “" + Path.GetFileName(path) + "”";

    /// <summary>The PDF the picture is saved as: in <paramref name="folder"/> or beside the
    /// picture, named after it.</summary>
    public static string UntitledPath(string picture, string? folder) =>
        Path.Combine(folder ?? Path.GetDirectoryName(picture) ?? ".", Path.GetFileNameWithoutExtension(picture) + ".pdf");

    /// <summary>How the page opens the picture: one sheet, named after the file, at the
    /// picture's own resolution when it has one, else the stored one.</summary>
    public static JsonObject OpenOptions(string picture, double? natural, int dpi) => new()
    {
        ["picture"] = true,
        ["name"] = Path.GetFileNameWithoutExtension(picture),
        ["dpi"] = natural is > 0 ? natural : dpi,
    };
}
