using System.Text.Json;

namespace Allelin;

/// <summary>What the page's PDF/A check found: whether the copy can be written, at which level, what the
/// conversion changes (notes) or what stops it (problems), and how many files are attached.
/// Read from <c>{ ok, level, notes: [], problems: [], attachments }</c>.</summary>
internal sealed record PdfAReport(bool CanWrite, string Level, IReadOnlyList<string> Notes, IReadOnlyList<string> Problems, int Attachments)
{
    public bool HasAttachments => Attachments > 0;

    public string Title => CanWrite ? $"Save a PDF/A-{Level} copy?" : "This document can't be made PDF/A";

    public string Body => string.Join("\n", CanWrite ? Notes : Problems.Count > 0 ? Problems : ["The check found nothing it could convert."]);

    public static PdfAReport Parse(JsonElement value)
    {
        static List<string> Lines(JsonElement v, string key) =>
            v.ValueKind == JsonValueKind.Object && v.TryGetProperty(key, out var a) && a.ValueKind == JsonValueKind.Array
                ? a.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).Where(s => s.Length > 0).ToList()
                : [];
        var problems = Lines(value, "problems");
        return new PdfAReport(PageMessage.Bool(value, "ok") && problems.Count == 0,
            PageMessage.Str(value, "level") is { Length: > 0 } level ? level : "2b",
            Lines(value, "notes"), problems, Math.Max(0, PageMessage.Int(value, "attachments")));
    }
}
