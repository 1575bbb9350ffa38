namespace Allelin;

/// <summary>One sheet's column in the strip: where it starts along the strip (X), how far it
/// runs (Width), the thumbnail's own extent, and its lane when the strip runs in several.</summary>
internal sealed record StripTile(int Index, double X, double Width, double ThumbWidth, int Lane);
