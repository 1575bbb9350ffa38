namespace Allelin;

/// <summary>
/// What the print preview well shows: the composed page's picture on its paper, and a line
/// about it. The paper keeps its shape inside the well, with room round it; the picture fills
/// the paper.
/// </summary>
internal sealed record PrintPreviewState(PrintPageImage Image, string Text)
{
    /// <summary>Room kept between the well's edge and the paper.</summary>
    public const double Inset = 16;

    public readonly record struct Box(double X, double Y, double Width, double Height);

    /// <summary>The paper (artboard) fitted and centred in a well of the given size, and the
    /// card the picture is drawn on, fitted and centred on the paper.</summary>
    public (Box Art, Box Card) InWell(double width, double height)
    {
        var art = Fit(Image.PaperWidth, Image.PaperHeight, 0, 0, width, height, Inset);
        var card = Fit(Image.PaperWidth, Image.PaperHeight, art.X, art.Y, art.Width, art.Height, 0);
        return (art, card);
    }

    private static Box Fit(double w, double h, double x, double y, double width, double height, double inset)
    {
        var roomW = Math.Max(0, width - 2 * inset);
        var roomH = Math.Max(0, height - 2 * inset);
        if (w <= 0 || h <= 0) return new(x + inset, y + inset, roomW, roomH);
        var scale = Math.Min(roomW / w, roomH / h);
        var fw = Math.Round(w * scale);
        var fh = Math.Round(h * scale);
        return new(Math.Round(x + (width - fw) / 2), Math.Round(y + (height - fh) / 2), fw, fh);
    }
}
