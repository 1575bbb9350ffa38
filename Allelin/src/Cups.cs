using System.Globalization;

namespace Allelin;

/// <summary>What CUPS is told for a print job: lp's arguments, and reading its printers'
/// paper and duplex offers from lpoptions.</summary>
internal static class Cups
{
    /// <summary>lp's arguments for the composed copy: the printer, the job's title, copies, the
    /// paper the printer knows the chosen size by, sides and colour. The file comes last, after
    /// "--", so a name starting with a dash is never read as an option.</summary>
    public static IReadOnlyList<string> LpArguments(PrintChoices choices, string printer, string? paper, string title, string file)
    {
        var args = new List<string> { "-d", printer, "-t", title, "-n", Math.Clamp(choices.Copies, 1, 999).ToString(CultureInfo.InvariantCulture) };
        if (!string.IsNullOrEmpty(paper)) args.AddRange(["-o", "media=" + paper]);
        args.AddRange(["-o", "sides=" + choices.Duplex switch
        {
            PrintDuplex.LongEdge => "two-sided-long-edge",
            PrintDuplex.ShortEdge => "two-sided-short-edge",
            _ => "one-sided",
        }]);
        if (choices.Colour != PrintColour.Colour) args.AddRange(["-o", "print-color-mode=monochrome"]);
        if (choices.Copies > 1) args.AddRange(["-o", "collate=true"]);
        args.AddRange(["--", file]);
        return args;
    }

    /// <summary>A printer's offers from `lpoptions -p NAME -l`: its papers (the starred one is
    /// its default) and whether it prints both sides.</summary>
    public static PrinterInfo Info(string name, string lpoptions)
    {
        var papers = new List<PrinterPaper>();
        (double, double) fallback = (0, 0);
        var duplex = false;
        foreach (var line in lpoptions.Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (colon < 0) continue;
            var key = line[..colon].Split('/')[0].Trim();
            var values = line[(colon + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (key is "PageSize" or "media")
                foreach (var value in values)
                {
                    var paper = value.TrimStart('*');
                    var size = PrintPaper.SizeOfName(paper);
                    papers.Add(new PrinterPaper(paper, size?.w ?? 0, size?.h ?? 0));
                    if (value.StartsWith('*') && size is { } s) fallback = (s.w, s.h);
                }
            else if (key is "Duplex" or "sides")
                duplex = values.Any(v => v.TrimStart('*') is not ("None" or "one-sided"));
        }
        return new PrinterInfo(name, papers, fallback.Item1, fallback.Item2, 18, duplex);
    }
}
