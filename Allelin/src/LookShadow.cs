namespace Allelin;

/// <summary>A drop shadow: black at Alpha, blurred by Blur, dropped by OffsetY (no x offset, no spread).</summary>
internal readonly record struct LookShadow(double Alpha, double Blur, double OffsetY);
