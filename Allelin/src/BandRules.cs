using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Allelin;

/// <summary>The strip's one-row policy: which optionals are drawn, what the centred
/// group costs, which utilities leave. Knows no window; the verbs re-render the bands,
/// this says what will then be drawn.</summary>
internal static class BandRules
{
    /// <summary>A full band row.</summary>
    public const double Height = 32;
    /// <summary>The bar height: 28 at every width in both themes.</summary>
    public const double WellHeight = 28;
    public const double Cell = 24;
    public const double WellRadius = 8;
    public const double WellGap = 4;
    public const double TextInset = 14;
    /// <summary>The group's inset.</summary>
    public const double GroupInset = 8;
    /// <summary>The lead-in taken when the group folds to its one pull-down.</summary>
    public const double GroupLead = 12;
    public const double WellReach = 1.5;
    /// <summary>The sheet label's lead on the preview ink.</summary>
    public const double InkGap = 14;
    public const double WordPad = 8;
    public const double TextSize = 11;
    public const double TextBaseline = 20;
    public const double CentreLine = 16;
    /// <summary>A full label's floor.</summary>
    public const double MinSheetText = 120;

    /// <summary>A well's tint at rest.</summary>
    public const double WellAlpha = 0.14;
    /// <summary>The tint hover adds.</summary>
    public const double HoverAdd = 0.1;
    /// <summary>The tint a press adds.</summary>
    public const double PressAdd = 0.19;
    /// <summary>A raised switch's active knob takes the wash at 0.92.</summary>
    public const double RaisedAlpha = 0.92;
    /// <summary>A disabled glyph's alpha.</summary>
    public const double DisabledGlyphAlpha = 0.45;
    /// <summary>The grouping rule's alpha.</summary>
    public const double RuleAlpha = 0.3;
    /// <summary>The label's minimum before the group starts to fold.</summary>
    public const double MinLabelText = 40;
    /// <summary>A label piece's floor: below it, a shortened piece paints nothing.</summary>
    public const double MinLabelPiece = 24;

    /// <summary>The group's name for the accessibility tree.</summary>
    public const string GroupName = "Undo, zoom and panels";

    /// <summary>A nominal tint composited over what is beneath, at 0.86 alpha.</summary>
    public static double Over(double add) => 1 - 0.86 * (1 - add);
    /// <summary>A well at rest.</summary>
    public static double Resting => WellAlpha;
    /// <summary>
    /// Over composites onto 0.86 alpha, so hover gives 1 - 0.86 × 0.9 = 0.226.
    /// </summary>
    public static double Hovered => Over(HoverAdd);
    /// <summary>
    /// A press gives 1 - 0.86 × 0.81 = 0.3034; both composited values end up above their nominal
    /// add.
    /// </summary>
    public static double Pressed => Over(PressAdd);

    /// <summary>The cells the group offers, leading to trailing.</summary>
    public static readonly IReadOnlyList<string> GroupCells =
        ["undo", "redo", "zoomOut", "zoomLevel", "zoomIn", "fit", "palette", "rule", "sheets", "markups",
         "properties", "layers"];
    /// <summary>The group's cells partitioned into wells.</summary>
    public static readonly IReadOnlyList<IReadOnlyList<string>> GroupWells =
        [["undo", "redo"], ["zoomOut", "zoomLevel", "zoomIn", "fit"], ["palette", "rule", "sheets", "markups", "properties", "layers"]];
    /// <summary>The cells hidden only when the strip is compact.</summary>
    public static readonly IReadOnlyList<string> CompactHides = ["zoomOut", "zoomIn"];
    /// <summary>The order in which utilities leave the strip.</summary>
    public static readonly IReadOnlyList<string> HideOrder = ["help", "moon", "split", "palette", "snap", "undo"];

    /// <summary>A utility's place in <see cref="HideOrder"/>, or -1.</summary>
    public static int HideIndex(string key) => HideOrder.ToList().IndexOf(key);

    /// <summary>How one strip row allots its width. <c>Hidden</c> counts the
    /// <c>Hideable</c> entries that go, in their order.</summary>
    public readonly record struct Plan(
        bool Presence, bool Selection, double Label, bool Arrows,
        bool Short, int GroupForm, int Hidden, double SheetText)
    {
        /// <summary>The group has folded to a narrower form.</summary>
        public bool Compact => GroupForm >= 1;
    }

    /// <summary>The strip's inputs. GroupForms are the group's widths, widest first;
    /// Hideable the wells that may go, in drop order.</summary>
    public sealed record Inputs(
        double Width, double Fixed,
        double Presence, double Selection, double Label, double Arrows, double Sheet,
        double SheetShort, IReadOnlyList<double> GroupForms, IReadOnlyList<double> Hideable);

    /// <summary>One strip row's width verdict. A strip that cannot fit returns the
    /// emptiest plan, its sheet text clamped to what is left.</summary>
    public static Plan Fit(Inputs i)
    {
        // Widths are clamped at zero so the comparisons below stay the finite ones.
        var forms = i.GroupForms.Count > 0
            ? i.GroupForms.Select(w => Math.Max(0, w)).ToArray()
            : [0];
        // Every hideable width is charged up front and given back only in the last loop, so a
        // strip that fits keeps all of them.
        var hideable = i.Hideable.Select(w => Math.Max(0, w)).ToArray();
        var sheet = Math.Max(0, i.Sheet);
        // A SheetShort of zero or less means there is no short form; the short text is never wider
        // than the full one.
        var shortest = i.SheetShort > 0 ? Math.Min(sheet, i.SheetShort) : sheet;
        var arrows = Math.Max(0, i.Arrows);
        var label = Math.Max(0, i.Label);
        var presence = Math.Max(0, i.Presence);
        var selection = Math.Max(0, i.Selection);

        // This is the room left with the fixed set, every hideable well and the widest group form
        // all in place.
        var width = i.Width - i.Fixed - hideable.Sum() - forms[0];
        // Presence also needs room for selection, so presence always leaves before selection does.
        var showPresence = presence > 0 && width >= sheet + arrows + label + selection + presence;
        var showSelection = selection > 0 && width >= sheet + arrows + label + selection;

        // This captures the two flags above, so presence and selection keep their first verdict in
        // every later branch, however far the group folds.
        Plan Verdict(double labelWidth = 0, bool arrowsShow = false, bool isShort = false, int form = 0, int hidden = 0, double? sheetText = null) =>
            new(showPresence, showSelection, labelWidth, arrowsShow, isShort, form, hidden,
                sheetText ?? (isShort ? shortest : sheet));

        var presenceCost = showPresence ? presence : 0;
        var selectionCost = showSelection ? selection : 0;
        // Only what is actually shown is charged.
        width -= presenceCost + selectionCost;

        // The label, at least its minimum, beside the widest group.
        var needed = sheet + arrows + Math.Min(label, MinLabelText);
        // Example: width 300, sheet 120, arrows 44 and label 200 give needed 204 and a label of
        // min(200, 136) = 136.
        if (width >= needed)
            return Verdict(Math.Min(label, width - sheet - arrows), true, false, 0, 0);

        // Next the group folds through its narrower forms, one at a time.
        for (var j = 1; j < forms.Length; j++)
        {
            // After step j the room is as if forms[j] had been charged instead of forms[0]. This
            // relies on the forms being widest first.
            width += forms[j - 1] - forms[j];
            if (width >= needed)
                return Verdict(Math.Min(label, width - sheet - arrows), true, false, j, 0);
        }
        // This is the narrowest form, or 0 when one form or none was given.
        var inline = forms.Length - 1;
        // From here on the label is gone. The arrows go next, then the full sheet text gives way
        // to the short one.
        if (width >= sheet + arrows)
            return Verdict(0, true, false, inline);
        if (width >= sheet)
            return Verdict(0, false, false, inline);
        if (width >= shortest)
            return Verdict(0, false, true, inline);
        // Last the hideable wells go, in order, until the short sheet text fits.
        for (var n = 0; n < hideable.Length; n++)
        {
            // Hideable widths come back in drop order, and Hidden records how many went.
            width += hideable[n];
            if (width >= shortest)
                return Verdict(0, false, true, inline, n + 1);
        }
        // Nothing fits even with every well gone, so the sheet text takes what is left, clamped
        // between 0 and the short width.
        return Verdict(0, false, true, inline, hideable.Length, Math.Max(0, Math.Min(shortest, width)));
    }

    /// <summary>The sheet label: "Sheet 4 of 9", or the short "4/9".</summary>
    public static string SheetPlace(int index, int count, bool isShort) =>
        isShort
            ? string.Create(CultureInfo.InvariantCulture, $"{index + 1}/{count}")
            : string.Create(CultureInfo.InvariantCulture, $"Sheet {index + 1} of {count}");

    /// <summary>Splits one line's budget over its pieces like <see cref="ShareSheetText"/>;
    /// a shortened piece below <see cref="MinLabelPiece"/> paints nothing.</summary>
    public static IReadOnlyList<double> ShareLabelText(IReadOnlyList<double> natural, double budget)
    {
        var widths = ShareSheetText(natural, budget).ToArray();
        // A piece counts as shortened only when it lost more than half a unit, which absorbs
        // rounding. A piece at its natural width is kept even below the floor. Example: a piece
        // with natural width 30 cut to 20 paints nothing, and its 20 is not handed to the other
        // pieces.
        for (var k = 0; k < widths.Length; k++)
            if (widths[k] < natural[k] - 0.5 && widths[k] < MinLabelPiece) widths[k] = 0;
        return widths;
    }

    /// <summary>The sheet label's lines share their width between them, the trailing one
    /// shortening first.</summary>
    public static IReadOnlyList<double> ShareSheetText(IReadOnlyList<double> natural, double budget)
    {
        var widths = natural.Select(w => Math.Max(0, w)).ToArray();
        // A negative budget counts as zero. When over is zero or less everything fits and nothing
        // is cut.
        var over = widths.Sum() - Math.Max(0, budget);
        // Example: natural widths [60, 50] with budget 80 cut only the last piece, to 20. With
        // budget 40 the last piece goes to 0 and the first is cut to 40.
        for (var k = widths.Length - 1; k >= 0 && over > 0; k--)
        {
            var take = Math.Min(widths[k], over);
            widths[k] -= take;
            over -= take;
        }
        return widths;
    }

    /// <summary>The narrowest width at which the strip still shows the full label
    /// beside the fixed set and the compact group.</summary>
    public static double MinimumWidth(double fixedWidth, double groupCompact) =>
        fixedWidth + BandRules.MinSheetText + groupCompact;
}
