using System.Collections.Generic;

namespace Allelin;

/// <summary>
/// One part of a tool glyph in its 256-unit square: path ops ('M', 'L', 'C' and 'Z' with their
/// points), filled and/or stroked at a width in glyph units (0: not stroked).
/// </summary>
internal sealed record IconShape(IReadOnlyList<IconShape.Op> Ops, bool Fill, double Stroke)
{
    public sealed record Op(char Kind, double[] P);
}
