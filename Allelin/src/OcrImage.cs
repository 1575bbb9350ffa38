using System.Text.Json;

namespace Allelin;

/// <summary>One tile as the page drew it for reading: the PNG, and how many sheets the document
/// had when it was drawn (0 when the page didn't say).</summary>
internal sealed record OcrImage(byte[] Png, int Pages)
{
    /// <summary>Reads printPageImage's answer {png (base64 or data URL), pages}; null without a picture.</summary>
    public static OcrImage? Parse(JsonElement value) =>
        DocToolsPage.PreviewPng(value) is { Length: > 0 } png
            ? new OcrImage(png, PageTools.Int(PageTools.Node(value)?["pages"], 0))
            : null;

    /// <summary>Whether it was drawn from the document the run started on: the same number of sheets,
    /// with the sheet still among them.</summary>
    public bool Matches(OcrCandidate sheet, int pageCount) =>
        (Pages == 0 || Pages == pageCount) && sheet.Index >= 0 && sheet.Index < pageCount;
}
