namespace Allelin;

/// <summary>
/// A colour's three bytes, as <see cref="Theme.Rgb"/> reads it. The drawing code names the
/// channels several ways (r/g/b, R/G/B, Red/Green/Blue, Item1–3, or deconstructs them), and
/// writes a fallback as a tuple: <c>Theme.Rgb(hex) ?? (128, 128, 128)</c>.
/// </summary>
internal readonly record struct ThemeRgb(byte r, byte g, byte b)
{
    public byte R => r;
    public byte G => g;
    public byte B => b;
    public byte Red => r;
    public byte Green => g;
    public byte Blue => b;
    public byte Item1 => r;
    public byte Item2 => g;
    public byte Item3 => b;

    public static implicit operator ThemeRgb((int r, int g, int b) c) => new((byte)c.r, (byte)c.g, (byte)c.b);
    public static implicit operator ThemeRgb((byte r, byte g, byte b) c) => new(c.r, c.g, c.b);
    public static implicit operator (byte, byte, byte)(ThemeRgb c) => (c.r, c.g, c.b);
}
