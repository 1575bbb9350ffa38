namespace Allelin;

/// <summary>A paper a printer offers: its name as the printer spells it, and its size in
/// points when the printer states one (0 otherwise).</summary>
internal sealed record PrinterPaper(string Name, double Width = 0, double Height = 0);
