using System.ComponentModel;
using System.Drawing.Printing;

namespace Allelin;

/// <summary>
/// Drives a Windows printer with a print copy's page pictures, one printed page each, drawn at
/// the paper's size with the copy's choices (copies, two-sided, grayscale, paper).
/// <see cref="Run"/> gives the error text, or null when the job was sent.
/// </summary>
internal sealed class PicturePrintJob(IReadOnlyList<PrintPicture> pictures, PrintChoices choices, string printer,
    string? paperName, string title)
{
    /// <summary>Whether the printer can be driven here: it is named and installed.</summary>
    public static bool CanDrive(string printer)
    {
        if (string.IsNullOrEmpty(printer)) return false;
        try { return new PrinterSettings { PrinterName = printer }.IsValid; }
        catch (Exception ex) when (ex is InvalidPrinterException or Win32Exception or NullReferenceException) { return false; }
    }

    public string? Run()
    {
        if (pictures.Count == 0) return "no pages";
        var next = 0;
        try
        {
            using var document = new PrintDocument { DocumentName = title };
            var settings = document.PrinterSettings;
            settings.PrinterName = printer;
            if (!settings.IsValid) return "the printer isn't installed";
            settings.Copies = (short)Math.Clamp(choices.Copies, 1, short.MaxValue);
            if (choices.Duplex != PrintDuplex.Off && settings.CanDuplex)
                settings.Duplex = choices.Duplex == PrintDuplex.LongEdge ? Duplex.Vertical : Duplex.Horizontal;
            document.DefaultPageSettings.Color = choices.Colour == PrintColour.Colour;
            if (paperName != null && settings.PaperSizes.Cast<PaperSize>().FirstOrDefault(p => p.PaperName == paperName) is { } paper)
                document.DefaultPageSettings.PaperSize = paper;
            // Each page turns to the orientation of its own picture.
            document.QueryPageSettings += (_, e) =>
                e.PageSettings.Landscape = pictures[next].PaperWidth > pictures[next].PaperHeight;
            document.PrintPage += (_, e) =>
            {
                var picture = pictures[next];
                using (var image = Image.FromFile(picture.Path))
                {
                    // The picture spans the whole paper (points to hundredths of an inch); the
                    // graphics start at the printable corner, so the hard margin is stepped back.
                    var bounds = e.PageSettings.Bounds;
                    e.Graphics!.DrawImage(image, new RectangleF(-e.PageSettings.HardMarginX, -e.PageSettings.HardMarginY,
                        bounds.Width, bounds.Height));
                }
                next++;
                e.HasMorePages = next < pictures.Count;
            };
            document.Print();
            return null;
        }
        catch (Exception ex) when (ex is InvalidPrinterException or Win32Exception or NullReferenceException or IOException
                                       or OutOfMemoryException or ArgumentException or InvalidOperationException)
        { return ex.Message; }
    }
}
