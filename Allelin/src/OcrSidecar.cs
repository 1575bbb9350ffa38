using System.Text;

namespace Allelin;

/// <summary>The recognized text kept beside a drawing, in <c>.allelin/&lt;name&gt;.ocr.json</c> of its folder, so
/// a scanned sheet is searchable again next time without reading it twice.</summary>
internal static class OcrSidecar
{
    public static string PathFor(string document)
        => Path.Combine(Path.GetDirectoryName(document) ?? ".", ".allelin", Path.GetFileName(document) + ".ocr.json");

    /// <summary>The kept text; null when there is none or it can't be read.</summary>
    public static string? Read(string document)
    {
        try { return File.Exists(PathFor(document)) ? File.ReadAllText(PathFor(document)) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Writes the text through a temporary file; false when it couldn't.</summary>
    public static bool Write(string document, string text)
    {
        try
        {
            var path = PathFor(document);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path + ".tmp", text, new UTF8Encoding(false));
            File.Move(path + ".tmp", path, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}
