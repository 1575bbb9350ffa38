namespace Allelin;

/// <summary>One page of a print copy drawn as a picture on disk: the PNG file and the paper's
/// size in points.</summary>
internal sealed record PrintPicture(string Path, double PaperWidth, double PaperHeight);
