using System.Globalization;

namespace Allelin;

/// <summary>The words the accessibility tree hears for controls whose own text says too little.</summary>
internal static class AccessibleText
{
    /// <summary>Whether the text holds a letter or digit (a glyph such as "?" or "▸" does not).</summary>
    public static bool HasWords(string? text) => text != null && text.Any(char.IsLetterOrDigit);

    /// <summary>A button's name with its keys: "Fit Page, Control 0"; no keys, just the name.</summary>
    public static string Button(string name, string keys) =>
        string.IsNullOrWhiteSpace(keys) ? name : $"{name}, {KeyText.Spoken(keys)}";

    /// <summary>A name from a tool tip: its first line, without the keys in brackets
    /// ("Next Sheet (Ctrl+Down)" gives "Next Sheet").</summary>
    public static string FromTooltip(string tip)
    {
        var line = tip.Split('\n')[0].Trim();
        var open = line.LastIndexOf(" (", StringComparison.Ordinal);
        return open > 0 && line.EndsWith(')') && KeySpec.Parse(line[(open + 2)..^1]) != null ? line[..open] : line;
    }

    /// <summary>A hot-colour swatch.</summary>
    public static string Swatch(string colour) => $"{colour} colour";

    /// <summary>A tile of the sheets strip: its label and title, and whether it is the sheet shown.</summary>
    public static string Tile(StripSheet sheet, bool current) =>
        string.Join(", ", new[] { sheet.Label, sheet.Title, current ? "current sheet" : "" }.Where(s => s.Length > 0));

    /// <summary>A tile's description: where it stands among the sheets, and its markups.</summary>
    public static string TileHelp(StripSheet sheet, int sheets) =>
        string.Create(CultureInfo.CurrentCulture, $"Sheet {sheet.Index + 1} of {sheets}")
        + (sheet.Count > 0 ? ", " + (sheet.Count == 1 ? "1 markup" : string.Create(CultureInfo.CurrentCulture, $"{sheet.Count} markups")) : "");

    /// <summary>A tool's button: its title and its key.</summary>
    public static string Tool(ToolInfo tool) => Button(tool.Title, tool.Key);

    /// <summary>The accessibility dump's last line: how many elements, how many named, and the
    /// unlabeled ones by role.</summary>
    public static string AuditSummary(int elements, int named, IReadOnlyDictionary<string, int> unlabeledByRole)
    {
        var unlabeled = unlabeledByRole.Values.Sum();
        var roles = string.Join(", ", unlabeledByRole.OrderBy(r => r.Key, StringComparer.Ordinal)
            .Select(r => string.Create(CultureInfo.InvariantCulture, $"{r.Key} {r.Value}")));
        return string.Create(CultureInfo.InvariantCulture,
            $"[ax] {elements} elements, {named} named, {unlabeled} unlabeled") + (roles.Length > 0 ? $" ({roles})" : "");
    }
}
