namespace Allelin;

/// <summary>A sheet's shown size in points, as the page reports it (rotation applied).</summary>
internal sealed record SheetFrame(double Width, double Height)
{
    /// <summary>The size as a short line, for "this sheet's size" choices.</summary>
    public string SizeText => Paper.Size(Width, Height);
}
