namespace Allelin;

/// <summary>
/// A named drawing scale from the preset list, such as 1/4" = 1'-0" (architectural), 1" = 20'
/// (engineering) or 1:100 (metric): a paper length in its unit equals a world length in its unit.
/// </summary>
internal sealed record ScalePreset(string Name, string Kind, double Paper, string PaperUnit, double World, string WorldUnit)
{
    /// <summary>The preset as a page scale that reads lengths to the given precision, under the preset's name.</summary>
    public Scale ToScale(double precision) => Measure.Custom(Paper, PaperUnit, World, WorldUnit, precision) with { Name = Name };
}
