namespace Allelin;

/// <summary>How lengths may be written, as the measurement formats standard offers them: the
/// displays (imperial or metric), the fractions of an inch and the decimal places.</summary>
internal static class MeasureFormats
{
    public static readonly IReadOnlyList<(string key, string label, bool imperial)> Displays =
    [
        ("ftin", "Feet and inches", true), ("ft", "Decimal feet", true), ("in", "Inches", true),
        ("mm", "Millimetres", false), ("cm", "Centimetres", false), ("m", "Metres", false),
    ];

    public static readonly IReadOnlyList<int> Fractions = [2, 4, 8, 16, 32, 64];

    public static readonly IReadOnlyList<int> Decimals = [0, 1, 2, 3, 4];
}
