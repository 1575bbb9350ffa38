using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The print dialog's state apart from Gtk: the printer and the choices remembered for it, which
/// sheets go (or, for a set, which files and which of their sheets), what each control allows, the summary
/// and notes under the controls, and the options the page composes the copy (and its preview) from.</summary>
internal sealed class PrintModel
{
    private readonly Func<string, PrintChoices> _choicesFor;

    public PrintModel(PrintContext context, Func<string, PrintChoices> choicesFor, Func<string, Task<bool>>? printAnyway, string? lastPrinter)
    {
        Context = context;
        _choicesFor = choicesFor;
        Printer = context.Printers.Contains(lastPrinter ?? "") ? lastPrinter!
            : context.Printers.Contains(context.DefaultPrinter ?? "") ? context.DefaultPrinter
            : context.Printers.FirstOrDefault() ?? "";
        Choices = choicesFor(Printer).Clone();
        SetCover = context.Set?.HasIndex == true;
    }

    public PrintContext Context { get; }

    public string Printer { get; private set; }

    public PrintChoices Choices { get; private set; }

    public bool HasPrinters => Context.Printers.Count > 0;

    /// <summary>The printer's details (papers, two-sided); null when unknown.</summary>
    public PrinterInfo? Info => Printer.Length > 0 ? Context.PrinterDetails(Printer) : null;

    public bool IsSet => Context.Set != null;

    // A set's own choices: the selected files or all, the sheets of each, one job per file, a cover.
    public bool SetUseSelected { get; set; }
    public string SetSheetsText { get; set; } = "";
    public bool SetEach { get; set; }
    public bool SetCover { get; set; }

    public string DialogTitle => IsSet ? "Print Set — " + Context.Set!.FolderName : "Print — " + Context.FileTitle;

    public string CurrentTitle => "Current sheet (" + Context.CurrentName + ")";

    public string AllTitle => IsSet ? $"All {SetText.Plural(Context.Set!.FileCount, "file")}" : $"All {SetText.Plural(Context.SheetCount, "sheet")}";

    public string SelectedTitle => IsSet ? $"Selected files ({Context.Set!.SelectedFiles})" : $"Selected sheets ({Context.SelectedSheets.Count})";

    public bool SelectedEnabled => IsSet ? Context.Set!.SelectedFiles > 0 : Context.SelectedSheets.Count > 0;

    public bool RangeEnabled => !IsSet && Choices.Sheets == PrintSheets.Range;

    public bool FormsEnabled => IsSet || Context.FormFields > 0;

    public bool PercentEnabled => Choices.Scale == PrintScale.Custom;

    /// <summary>Tiling prints at a fixed size, never fitted.</summary>
    public bool TileEnabled => Choices.Scale != PrintScale.Fit;

    public bool DuplexEnabled => Info?.CanDuplex == true;

    public bool RasterDpiEnabled => Choices.Raster;

    /// <summary>Something would be printed: a sheet chosen, or for a set a file and readable sheets.</summary>
    public bool CanPrint => IsSet
        ? (SetUseSelected ? Context.Set!.SelectedFiles : Context.Set!.FileCount) > 0 && SheetList(SetSheetsText, int.MaxValue) != null
        : Sheets() is { Count: > 0 };

    /// <summary>Moves to another printer: its own remembered choices load.</summary>
    public void SwitchPrinter(string printer)
    {
        Printer = printer;
        Choices = _choicesFor(printer).Clone();
    }

    /// <summary>The printer's default paper, then the sizes offered, those the printer doesn't list marked.</summary>
    public IReadOnlyList<PaperChoice> PaperChoices()
    {
        var info = Info;
        var list = new List<PaperChoice> { new(PrintPaper.System, "Printer's default paper", true, "") };
        foreach (var size in PrintPaper.All)
        {
            var offered = info == null || PrintPaper.OfferedName(size, info) != null;
            list.Add(new PaperChoice(size.Key, size.Title, offered, offered ? "" : "Not listed by this printer"));
        }
        return list;
    }

    /// <summary>The sheets the choices name, in order, each once; null when the range can't be read.</summary>
    public IReadOnlyList<int>? Sheets() => Choices.Sheets switch
    {
        PrintSheets.All => Enumerable.Range(0, Context.SheetCount).ToList(),
        PrintSheets.Selected => Context.SelectedSheets.Where(i => i >= 0 && i < Context.SheetCount).Distinct().Order().ToList(),
        PrintSheets.Range => SheetList(Choices.Range, Context.SheetCount, Context.Labels),
        _ => Context.SheetCount > 0 ? [Math.Clamp(Context.CurrentIndex, 0, Context.SheetCount - 1)] : [],
    };

    /// <summary>A range as typed: "1-3, 5" (sheets counted from one) or sheet labels ("A-101"); "" is every
    /// sheet; null when a part names no sheet.</summary>
    public static IReadOnlyList<int>? SheetList(string text, int count, IReadOnlyDictionary<int, string>? labels = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return Enumerable.Range(0, Math.Max(0, Math.Min(count, 100000))).ToList();
        var sheets = new List<int>();
        foreach (var raw in text.Split(',', ';').Select(p => p.Trim()).Where(p => p.Length > 0))
        {
            var labelled = labels?.FirstOrDefault(l => string.Equals(l.Value, raw, StringComparison.OrdinalIgnoreCase));
            if (labelled is { Value: not null } hit) { sheets.Add(hit.Key); continue; }
            var dash = raw.IndexOf('-', 1);
            if (dash < 0 && int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var one) && one >= 1 && one <= count)
                sheets.Add(one - 1);
            else if (dash > 0 && int.TryParse(raw[..dash].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var from)
                     && int.TryParse(raw[(dash + 1)..].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var to)
                     && from >= 1 && to >= from && to <= count)
                sheets.AddRange(Enumerable.Range(from - 1, to - from + 1));
            else return null;
        }
        return sheets.Distinct().ToList();
    }

    private JsonObject Common()
    {
        var c = Choices;
        var paper = PrintPaper.Find(c.Paper);
        return new JsonObject
        {
            ["markups"] = c.Markups,
            ["forms"] = c.Forms,
            ["summary"] = c.Summary && !IsSet,
            ["scale"] = c.Scale switch { PrintScale.Actual => "actual", PrintScale.Custom => "custom", _ => "fit" },
            ["percent"] = c.Percent,
            ["tile"] = c.Tile && TileEnabled,
            ["autoRotate"] = c.AutoRotate,
            ["paper"] = paper == null ? null : new JsonObject { ["width"] = paper.Width, ["height"] = paper.Height, ["margin"] = Info?.Margin ?? 18 },
            ["fallbackPaper"] = new JsonArray(Context.FallbackPaper.width, Context.FallbackPaper.height),
            ["colour"] = c.Colour switch { PrintColour.Gray => "gray", PrintColour.GrayDrawing => "grayDrawing", _ => "colour" },
            ["raster"] = c.Raster ? c.RasterDpi : 0,
        };
    }

    /// <summary>What the page composes the copy from: the sheets and how they print.</summary>
    public JsonObject PageOptions(IReadOnlyList<int> sheets)
    {
        var o = Common();
        o["sheets"] = new JsonArray([.. sheets.Select(i => (JsonNode)i)]);
        return o;
    }

    /// <summary>The preview's options: the first sheet only; null when no sheet is chosen.</summary>
    public JsonObject? PreviewOptions()
        => IsSet ? null : Sheets() is { Count: > 0 } sheets ? PageOptions([sheets[0]]) : null;

    /// <summary>How each file of a set prints: the sheets of each file as typed, the rest as for one copy.</summary>
    public JsonObject SetPageOptions()
    {
        var o = Common();
        o["sheetsText"] = SetSheetsText.Trim();
        o["selectedOnly"] = SetUseSelected;
        return o;
    }

    public PrintPreviewState Preview(PrintPageImage image)
    {
        var count = IsSet ? 0 : Sheets()?.Count ?? 0;
        var text = (count > 1 ? $"First of {SetText.Plural(count, "sheet")}" : "1 sheet") + " · "
            + (PrintPaper.Find(Choices.Paper)?.Title ?? "Printer's paper");
        return new PrintPreviewState(image, text);
    }

    /// <summary>The choices the job is sent with; copies the printer can't carry are made as one.</summary>
    public PrintChoices JobChoices()
    {
        var c = Choices.Clone();
        if (!Context.CopiesCarried) c.Copies = 1;
        return c;
    }

    /// <summary>The line under the controls: what goes, how, on what paper, how many.</summary>
    public string Summary()
    {
        var c = Choices;
        var what = IsSet
            ? (SetUseSelected ? $"{SetText.Plural(Context.Set!.SelectedFiles, "selected file")}" : $"{SetText.Plural(Context.Set!.FileCount, "file")}")
            : Sheets() is { } s ? SetText.Plural(s.Count, "sheet") : "No sheets";
        var scale = c.Scale switch { PrintScale.Actual => "actual size", PrintScale.Custom => c.Percent.ToString("0.#", CultureInfo.InvariantCulture) + "%", _ => "fit to paper" };
        var paper = PrintPaper.Find(c.Paper)?.Title ?? "printer's paper";
        return $"{what} · {scale} · {paper}" + (c.Copies > 1 ? $" · {c.Copies} copies" : "");
    }

    /// <summary>What the user should know before printing.</summary>
    public IEnumerable<string> Notes()
    {
        if (Context.DeliveryNote.Length > 0) yield return Context.DeliveryNote;
        if (!IsSet && Choices.Sheets == PrintSheets.Range && Sheets() == null) yield return "The range names no sheet: use numbers like 1-3, 5 or sheet labels.";
        if (IsSet && SheetList(SetSheetsText, int.MaxValue) == null) yield return "The sheets of each file can't be read: use numbers like 1-3, 5.";
        if (PaperChoices().FirstOrDefault(p => p.Key == Choices.Paper) is { Enabled: false } missing) yield return missing.Title + " isn't listed by this printer.";
        if (Choices.Copies > 1 && !Context.CopiesCarried) yield return "Set the number of copies in the next dialog.";
    }

    public Dictionary<string, object?> PrintedProperties() => new()
    {
        ["set"] = IsSet,
        ["sheets"] = IsSet ? Context.Set!.FileCount : Sheets()?.Count ?? 0,
        ["scale"] = Choices.Scale.ToString(),
        ["paper"] = Choices.Paper,
        ["colour"] = Choices.Colour.ToString(),
        ["copies"] = Choices.Copies,
        ["raster"] = Choices.Raster,
    };
}
