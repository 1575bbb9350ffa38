namespace Allelin;

/// <summary>A point picked on a sheet for Overlay Pages: in the source picture's pixels while picking, in
/// the sheet's own units once handed to the page.</summary>
internal readonly record struct OverlayPoint(double X, double Y);
