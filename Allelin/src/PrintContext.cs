/*
 * Carries what a print job needs to know about a file as init-only values: its sheets and their
 * labels, which sheets are selected and current, the installed printers with a lookup for each
 * one's details, and a callback for a printer's Properties dialog. Members left unset fall back to
 * empty collections, a lookup that gives null, and a 612 by 792 point sheet.
 */
namespace Allelin;

/// <summary>A set of files printed together.</summary>
internal sealed record PrintSetInfo(
    string FolderName, int FileCount, int SelectedFiles, bool HasIndex);

/// <summary>The printer's own Properties dialog's settings, carried over to the real job.</summary>
internal sealed record PrinterPropertiesResult(byte[] Settings, PrintDuplex Duplex);

internal sealed class PrintContext
{
    public string FileTitle { get; init; } = "";
    public IReadOnlyDictionary<int, string> Labels { get; init; } =
        new Dictionary<int, string>();
    public int SheetCount { get; init; }
    public IReadOnlyList<int> SelectedSheets { get; init; } = Array.Empty<int>();
    public int CurrentIndex { get; init; }
    public int FormFields { get; init; }
    public IReadOnlyList<string> Printers { get; init; } = Array.Empty<string>();
    public string DefaultPrinter { get; init; }
    /// <summary>
    /// Unless replaced, any printer name looks up to null details.
    /// </summary>
    public Func<string, PrinterInfo> PrinterDetails { get; init; } = _ => null;
    public string NoPrinterText { get; init; } =
        "No printer installed (Save as PDF in the next dialog)";

    /// <summary>
    /// Uses the current sheet's label when it is non-empty, else its one-based number in invariant
    /// digits; index 4 with no label gives "5".
    /// </summary>
    public string CurrentName =>
        Labels.TryGetValue(CurrentIndex, out var name) && name.Length > 0
            ? name : (CurrentIndex + 1).ToString(
                System.Globalization.CultureInfo.InvariantCulture);

    public bool CopiesCarried { get; init; } = true;
    public string DeliveryNote { get; init; } = "";
    public bool DialogFollows { get; init; } = true;
    public bool SetJobPerFileDialog { get; init; }
    public Func<string, byte[], nint, PrinterPropertiesResult> PrinterProperties { get; init; }
    /// <summary>
    /// In points; 612 by 792 is the size PrintPaper lists for letter.
    /// </summary>
    public (double width, double height) FallbackPaper { get; init; } = (612, 792);
    public PrintSetInfo Set { get; init; }
}
