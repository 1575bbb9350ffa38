using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Export ▸ PDF/A-2b Copy: what the page's pdfa.run(options) and pdfa.write(url) take, and the copy's name.</summary>
internal static class PdfAText
{
    /// <summary>The check and conversion; kept attachments make the copy PDF/A-3b.</summary>
    public static JsonObject RunArgs(bool keepAttachments) => new() { ["options"] = new JsonObject { ["keepAttachments"] = keepAttachments } };

    public static JsonObject WriteArgs(string url) => new() { ["url"] = url };

    /// <summary>"A-101.pdf" gives "A-101 PDF-A.pdf".</summary>
    public static string SaveAsName(string path) => Path.GetFileNameWithoutExtension(path) + " PDF-A.pdf";
}
