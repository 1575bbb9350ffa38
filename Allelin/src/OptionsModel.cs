namespace Allelin;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// The option bar's pure content; tests read it off-GTK.
internal sealed record OptionsView(
    string Title,
    IReadOnlyList<Opt> Opts,
    System.Text.Json.Nodes.JsonObject Style,
    bool ForSelection,
    bool Stamp = false);

/// The option bar's content: which options a shape offers and the values its popovers
/// list.
internal static class OptionsModel {

    /// The option bar's widths, opacities, and font sizes.
    public static readonly double[] Widths = { 0.5, 1, 1.5, 2, 3, 4, 6, 8 };
    /// <summary>
    /// These are percentages, listed from opaque down. OpacityTitle rounds them to whole numbers,
    /// so 74.6 shows as "75%".
    /// </summary>
    public static readonly double[] Opacities = { 100, 75, 50, 25 };
    /// <summary>
    /// SizeTitle shows whole sizes without a decimal, so 6 reads "6" and not "6.0".
    /// </summary>
    public static readonly double[] Sizes = { 6, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 36, 48, 72 };
    public static readonly string[] LineEndNames = {
        "None", "Open arrow", "Closed arrow", "Circle", "Square", "Slash", "Butt"
    };
    /// <summary>
    /// This list matches LineEndNames by index, so both must keep the same order and length.
    /// </summary>
    public static readonly string[] LineEndValues = {
        "none", "openArrow", "closedArrow", "circle", "square", "slash", "butt"
    };

    /// The font bar's two named lists: the standard fonts, then the installed families.
    public const string StandardHeading = "PDF Standard";
    /// <summary>
    /// The heading text tells the user that an installed family is written to the PDF as Helvetica.
    /// </summary>
    public const string InstalledHeading = "Installed Fonts (Helvetica in the PDF)";

    /// The standard PDF fonts: the font name and the family it shows.
    public static readonly (string Name, string Family)[] StandardFonts = {
        ("Helvetica", "Helvetica"),
        ("Times-Roman", "Times"),
        ("Courier", "Courier"),
        ("Symbol", "Symbol"),
        ("ZapfDingbats", "Zapf Dingbats")
    };

    /// Give way's associations, in panel order.
    public static readonly Opt[] GiveWayOrder =
        OptionsBarRules.GiveWayOrder.Select(g => (Opt)g).ToArray();

    /// The options a shape type offers; a stamp not yet placed offers no size.
    public static IReadOnlyList<Opt> For(string type, bool placed = true) =>
        OptionsBarRules.For(type).Where(
            g => placed || type != "stamp" || g != OptionGroup.Size).Select(g => (Opt)g).ToList();

    /// The one type the selected shapes share, or "multiple".
    public static string SharedType(IEnumerable<string> types) {
        // Empty strings are dropped before counting. Comparison is ordinal, so names differing
        // only in case count as two types.
        var kinds = types.Where(t => t.Length > 0).Distinct(System.StringComparer.Ordinal).ToList();
        // No remaining types, as well as several, gives "multiple".
        return kinds.Count == 1 ? kinds[0] : "multiple";
    }

    /// A size, whole or one decimal.
    public static string SizeTitle(double v) => v == double.Truncate(v)
        ? ((int)v).ToString(CultureInfo.InvariantCulture)
        : v.ToString("0.0", CultureInfo.InvariantCulture);

    /// A line width and an opacity with their units.
    public static string WidthTitle(double w) => $"{w.ToString("0.##", CultureInfo.InvariantCulture)} pt";
    public static string OpacityTitle(double o) => $"{o.ToString("0", CultureInfo.InvariantCulture)}%";
}
