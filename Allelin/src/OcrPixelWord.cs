namespace Allelin;

/// <summary>One word an OCR engine read off a tile's picture: its text, its box in the tile's
/// pixels (from the top left) and the engine's confidence (0–100).</summary>
internal sealed record OcrPixelWord(string Text, double Left, double Top, double Width, double Height, double Confidence);
