namespace Allelin;

/// <summary>The Welcome window's fonts at one display's DPI, in pixels so they follow the window
/// from one display to another; the window makes a new set when its DPI changes.</summary>
internal sealed class WelcomeFonts : IDisposable
{
    private const string Face = "Segoe UI", Glyphs = "Segoe MDL2 Assets";

    public WelcomeFonts(int dpi)
    {
        Font At(string face, float points, FontStyle style = FontStyle.Regular) =>
            new(face, points * dpi / 72f, style, GraphicsUnit.Pixel);
        Body = At(Face, 9);
        Small = At(Face, 8);
        Strong = At(Face, 9, FontStyle.Bold);
        Name = At(Face, 20, FontStyle.Bold);
        Pill = At(Face, 7.5f, FontStyle.Bold);
        Count = At(Face, 8);
        DropGlyph = At(Glyphs, 20);
        DropTitle = At(Face, 10, FontStyle.Bold);
    }

    public Font Body { get; }
    public Font Small { get; }
    public Font Strong { get; }
    public Font Name { get; }
    public Font Pill { get; }
    public Font Count { get; }
    public Font DropGlyph { get; }
    public Font DropTitle { get; }

    public void Dispose()
    {
        foreach (var font in new[] { Body, Small, Strong, Name, Pill, Count, DropGlyph, DropTitle }) font.Dispose();
    }
}
