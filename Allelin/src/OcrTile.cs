namespace Allelin;

/// <summary>One piece of a sheet drawn for reading: its box in the sheet's pixels at the run's dpi.</summary>
internal sealed record OcrTile(int X, int Y, int Width, int Height);
