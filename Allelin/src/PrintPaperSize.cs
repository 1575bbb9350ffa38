namespace Allelin;

/// <summary>A named paper the print dialog offers: its key, title, size in points, and the
/// names printers know it by.</summary>
internal sealed record PrintPaperSize(string Key, string Title, double Width, double Height, params string[] Names);
