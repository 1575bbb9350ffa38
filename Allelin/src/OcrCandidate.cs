namespace Allelin;

/// <summary>A sheet Recognize Text may read: its page index, its name for the progress sheet,
/// its size, and the title block's region (points) a quiet run reads instead of the whole sheet.</summary>
internal sealed record OcrCandidate(int Index, string Name, OcrGeometry Geometry, double[]? Region);
