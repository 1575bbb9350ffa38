namespace Allelin;

/// <summary>One arc of the moon glyph: centre, radius, start angle and sweep (radians; a negative sweep runs
/// backwards).</summary>
internal readonly record struct MoonArc(double Cx, double Cy, double R, double Start, double Sweep);
