using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Headers &amp; Footers: six zones of text (header left, centre, right, then the footer's),
/// with macros the page fills per sheet, a size, a margin, whether the text is drawn into the
/// page, a Bates number and the sheets it goes on. The Bates numbers are worked out here, one
/// per sheet in range, so the preview and the run number alike.
/// </summary>
internal sealed class HeadersSpec
{
    public sealed record Macro(string Label, string Token);

    public sealed record Margin(string Label, double Points);

    public static readonly IReadOnlyList<Macro> Macros =
    [
        new("Sheet number", "<<sheet>>"),
        new("Sheet title", "<<title>>"),
        new("Page number", "<<page>>"),
        new("Page count", "<<pages>>"),
        new("File name", "<<file>>"),
        new("Date", "<<date>>"),
        new("Bates number", "<<bates>>"),
    ];

    public static readonly IReadOnlyList<int> Sizes = [8, 9, 10, 12, 14, 18];

    public static readonly IReadOnlyList<Margin> Margins =
        [new("¼ in", 18), new("½ in", 36), new("¾ in", 54), new("1 in", 72)];

    private static readonly string[] Zones =
        ["Header left", "Header centre", "Header right", "Footer left", "Footer centre", "Footer right"];

    public string[] Text { get; } = ["", "", "", "", "", ""];
    public int SizeIndex { get; set; } = 1;
    public int MarginIndex { get; set; } = 1;
    public bool? IntoContent { get; set; }
    public string BatesStart { get; set; } = "1";
    public string BatesDigits { get; set; } = "6";
    public string BatesPrefix { get; set; } = "";
    public string BatesSuffix { get; set; } = "";
    public bool Range { get; set; }
    public string From { get; set; } = "1";
    public string To { get; set; } = "";

    public bool IsEmpty => Text.All(t => t.Trim().Length == 0);

    public static string Placeholder(int zone) => Zones[Math.Clamp(zone, 0, Zones.Length - 1)];

    /// <summary>Starter text for an empty spec: the sheet number and title bottom right, and
    /// the Bates number bottom left when asked.</summary>
    public void FillStarter(bool bates)
    {
        Text[5] = "<<sheet>>  <<title>>";
        if (bates) Text[3] = "<<bates>>";
    }

    /// <summary>The text with the token at the cursor, and where the cursor goes after it.</summary>
    public static (string Text, int Cursor) InsertMacro(string text, int cursor, string token)
    {
        var at = Math.Clamp(cursor, 0, text.Length);
        return (text[..at] + token + text[at..], at + token.Length);
    }

    private bool UsesBates => Text.Any(t => t.Contains("<<bates>>", StringComparison.Ordinal));

    /// <summary>What stops Apply: nothing to write, a range outside the document, a Bates
    /// number that isn't one.</summary>
    public IReadOnlyList<string> Problems(int pages)
    {
        var problems = new List<string>();
        if (IsEmpty) problems.Add("Type into at least one of the boxes.");
        if (Range)
        {
            if (!TryPage(From, pages, out var from) || !TryPage(To, pages, out var to))
                problems.Add(string.Create(CultureInfo.InvariantCulture, $"The sheets run from 1 to {pages}."));
            else if (from > to) problems.Add("The first sheet comes after the last.");
        }
        if (UsesBates)
        {
            if (!long.TryParse(BatesStart.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out _))
                problems.Add("The Bates number starts at a whole number.");
            if (!int.TryParse(BatesDigits.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var digits) || digits < 1 || digits > 12)
                problems.Add("The Bates number has 1 to 12 digits.");
        }
        return problems;
    }

    /// <summary>What is allowed but likely a slip.</summary>
    public IReadOnlyList<string> Warnings()
    {
        var warnings = new List<string>();
        if (!UsesBates && (BatesPrefix.Length > 0 || BatesSuffix.Length > 0))
            warnings.Add("The Bates prefix and suffix show only where a box holds <<bates>>.");
        if (IntoContent == true)
            warnings.Add("Drawn into the page, the text can't be removed with Remove Headers & Footers.");
        return warnings;
    }

    /// <summary>The sheets the text goes on, as 0-based indexes.</summary>
    public (int First, int Last) Sheets(int pages) =>
        Range && TryPage(From, pages, out var from) && TryPage(To, pages, out var to) && from <= to
            ? (from - 1, to - 1)
            : (0, pages - 1);

    /// <summary>The Bates number of the n-th sheet in range (0 for the first): prefix, the
    /// number padded to its digits, suffix.</summary>
    public string Bates(int n)
    {
        var start = long.TryParse(BatesStart.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var s) ? s : 1;
        var digits = int.TryParse(BatesDigits.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var d) ? Math.Clamp(d, 1, 12) : 6;
        return BatesPrefix + (start + n).ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0') + BatesSuffix;
    }

    /// <summary>What the page's headers calls take.</summary>
    public JsonObject ToJson(int pages)
    {
        var (first, last) = Sheets(Math.Max(1, pages));
        return new JsonObject
        {
            ["zones"] = new JsonArray([.. Text.Select(t => (JsonNode)t)]),
            ["size"] = Sizes[Math.Clamp(SizeIndex, 0, Sizes.Count - 1)],
            ["margin"] = Margins[Math.Clamp(MarginIndex, 0, Margins.Count - 1)].Points,
            ["intoContent"] = IntoContent == true,
            ["first"] = first,
            ["last"] = last,
            ["bates"] = new JsonArray([.. Enumerable.Range(0, last - first + 1).Select(n => (JsonNode)Bates(n))]),
        };
    }

    public JsonObject ToStored() => new()
    {
        ["text"] = new JsonArray([.. Text.Select(t => (JsonNode)t)]),
        ["size"] = SizeIndex,
        ["margin"] = MarginIndex,
        ["intoContent"] = IntoContent,
        ["batesStart"] = BatesStart,
        ["batesDigits"] = BatesDigits,
        ["batesPrefix"] = BatesPrefix,
        ["batesSuffix"] = BatesSuffix,
        ["range"] = Range,
        ["from"] = From,
    };

    public static HeadersSpec FromStored(JsonObject? stored)
    {
        var spec = new HeadersSpec();
        if (stored is null) return spec;
        if (stored["text"] is JsonArray text)
            for (var i = 0; i < spec.Text.Length && i < text.Count; i++) spec.Text[i] = PageTools.Str(text[i]);
        spec.SizeIndex = PageTools.Int(stored["size"], 1);
        spec.MarginIndex = PageTools.Int(stored["margin"], 1);
        spec.IntoContent = stored["intoContent"] is null ? null : PageTools.Bool(stored["intoContent"], false);
        spec.BatesStart = PageTools.Str(stored["batesStart"]) is { Length: > 0 } start ? start : "1";
        spec.BatesDigits = PageTools.Str(stored["batesDigits"]) is { Length: > 0 } digits ? digits : "6";
        spec.BatesPrefix = PageTools.Str(stored["batesPrefix"]);
        spec.BatesSuffix = PageTools.Str(stored["batesSuffix"]);
        spec.Range = PageTools.Bool(stored["range"], false);
        spec.From = PageTools.Str(stored["from"]) is { Length: > 0 } from ? from : "1";
        return spec;
    }

    private static bool TryPage(string text, int pages, out int page) =>
        int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out page) && page >= 1 && page <= pages;
}
