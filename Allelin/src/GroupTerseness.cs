namespace Allelin;

/// <summary>How far the band's centred group folds (its form in <see cref="BandRules.Plan.GroupForm"/>,
/// widest first) before its panel words give way to glyphs.</summary>
internal static class GroupTerseness
{
    /// <summary>The narrowest form: the words' room goes, and each panel toggle shows its glyph.</summary>
    public const int Scale = 2;
}
