/*
 * Holds the type tag for edited OCR entries and the fixed sizes used to draw and hit-test an
 * overlay marker.
 */
namespace Allelin
{
	static class OcrEdited
	{
		public const string Type = "ocrEdited";
	}

	static class OverlayMarker
	{
		public const double Radius = 10;
		public const double ArmLength = 22;
		public const double RingRadius = 4.5;
		public const double LineWidth = 1.5;
		public const double FontSize = 12;
		public const double DiscOffset = 16;
		public const double HitRadius = 14;
	}
}
