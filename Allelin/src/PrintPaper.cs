using System.Globalization;
using System.Text.RegularExpressions;

namespace Allelin;

/// <summary>Named paper sizes, and matching them against the papers a printer offers.</summary>
internal static class PrintPaper
{
    public const string System = "system";  // the key of the system's own paper
    public const string ChooseInDialog = "Choose in the print dialog";

    /// <summary>The printer's own default sheet, which is not one of the named sizes.</summary>
    public const string PrinterDefault = "The printer's default paper";

    /// <summary>
    /// Keys compare exactly, case included. With no match, the result is the type's default.
    /// </summary>
    public static PrintPaperSize Find(string key) =>
        All.FirstOrDefault(p => p.Key == key);

    /// <summary>A sheet's size in points, read from its name: a size suffix such as
    /// "_8.5x11in" or "_210x297mm", else a known paper name.</summary>
    public static (double w, double h)? SizeOfName(string name)
    {
        // The size suffix must end the name. For example, "na_letter_8.5x11in" reads as 8.5 × 72
        // by 11 × 72, which is 612 × 792.
        var m = IppSize.Match(name);
        if (m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var a)
            && double.TryParse(m.Groups[2].Value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var b))
        {
            // Points per unit: 72 per inch, 72 / 25.4 ≈ 2.835 per millimetre. So "_210x297mm"
            // gives about 595.3 × 841.9.
            double per = m.Groups[3].Value.Equals("in", StringComparison.OrdinalIgnoreCase)
                ? 72 : 72 / 25.4;
            return (a * per, b * per);
        }
        var norm = Normal(name);
        // A known name matches bare or with an "na" or "iso" prefix, so "ISO A4" (normalised to
        // "isoa4") finds "a4".
        foreach (var (n, w, h) in Known)
            if (norm == n || norm == "na" + n || norm == "iso" + n)
                return (w, h);
        return null;
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased, so "US Letter" and "na-letter" become "usletter"
    /// and "naletter".
    /// </summary>
    public static string Normal(string name) =>
        new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>
    /// Either orientation counts. A side of zero or less never matches, so an unknown (0, 0) size
    /// fits nothing. The 2-point default absorbs rounding, such as 595.28 against 595.
    /// </summary>
    public static bool SameSize(double w1, double h1, double w2, double h2,
        double tolerance = 2) =>
        w1 > 0 && h1 > 0 && w2 > 0 && h2 > 0
        && ((Math.Abs(w1 - w2) <= tolerance && Math.Abs(h1 - h2) <= tolerance)
         || (Math.Abs(w1 - h2) <= tolerance && Math.Abs(h1 - w2) <= tolerance));

    /// <summary>The name a printer's paper list knows this size by.</summary>
    public static string OfferedName(PrintPaperSize paper, PrinterInfo printer)
    {
        // Gives "" when there is no printer, and null when none of its papers fits.
        if (printer is null)
            return "";
        // Name matches are tried before size matches, so the printer's own name for the sheet
        // wins.
        var names = paper.Names.Select(Normal).ToHashSet();
        foreach (var p in printer.Papers)
            if (names.Contains(Normal(p.Name)))
                return p.Name;
        // No name match: a sheet of the same size counts.
        foreach (var p in printer.Papers)
        {
            // The printer's stated size comes first, then a size read from the name.
            var (w, h) = p.Width > 0 && p.Height > 0 ? (p.Width, p.Height)
                : SizeOfName(p.Name) ?? (0, 0);
            if (SameSize(w, h, paper.Width, paper.Height))
                return p.Name;
        }
        return null;
    }

    public static readonly IReadOnlyList<PrintPaperSize> All = new[]
    {
        new PrintPaperSize("letter", "Letter (8½ × 11 in)", 612, 792,
            "na-letter", "Letter", "US Letter", "na_letter_8.5x11in"),
        new PrintPaperSize("tabloid", "Tabloid (11 × 17 in)", 792, 1224,
            "Tabloid", "11x17", "na_ledger_11x17in", "Ledger", "tabloid"),
        new PrintPaperSize("archC", "Arch C (18 × 24 in)", 1296, 1728,
            "ARCHC", "ArchC", "arch-c", "na_arch-c_18x24in", "Arch C"),
        new PrintPaperSize("archD", "Arch D (24 × 36 in)", 1728, 2592,
            "ARCHD", "ArchD", "arch-d", "na_arch-d_24x36in", "Arch D"),
        new PrintPaperSize("archE", "Arch E (36 × 48 in)", 2592, 3456,
            "ARCHE", "ArchE", "arch-e", "na_arch-e_36x48in", "Arch E"),
    };

    /// <summary>Common paper names and their sizes in points.</summary>
    private static readonly (string, double, double)[] Known =
    {
        ("letter", 612, 792),   ("usletter", 612, 792), ("legal", 612, 1008),
        ("tabloid", 792, 1224), ("ledger", 792, 1224), ("11x17", 792, 1224),
        ("executive", 522, 756), ("statement", 396, 612),
        ("a0", 2383.94, 3370.39), ("a1", 1683.78, 2383.94), ("a2", 1190.55, 1683.78),
        ("a3", 841.89, 1190.55), ("a4", 595.28, 841.89), ("a5", 419.53, 595.28),
        ("archa", 648, 864), ("archb", 864, 1296), ("archc", 1296, 1728),
        ("archd", 1728, 2592), ("arche", 2592, 3456),
    };

    private static readonly Regex IppSize =
        new(@"_(\d+(?:\.\d+)?)x(\d+(?:\.\d+)?)(in|mm)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}

internal sealed record PrinterInfo(
    string Name, IReadOnlyList<PrinterPaper> Papers,
    double DefaultWidth = 0, double DefaultHeight = 0, double Margin = 18,
    bool CanDuplex = false);

internal sealed record PaperChoice(string Key, string Title, bool Enabled, string Tip);

/// <summary>What the print dialog returned.</summary>
internal sealed record PrintDialogResult(PrintDialogAction Action, string Path);
