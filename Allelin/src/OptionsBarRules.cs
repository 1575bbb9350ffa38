using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The tool options bar's rules: which option groups a markup type (or the tool drawing it) offers,
/// which give way first when the bar is narrow, the stamp picker's rows, and the small patches and
/// words the bar sends and shows.
/// </summary>
internal static class OptionsBarRules
{
    private static readonly OptionGroup[] Line = [OptionGroup.Colour, OptionGroup.Width, OptionGroup.Opacity, OptionGroup.Ends];
    private static readonly OptionGroup[] Shape = [OptionGroup.Colour, OptionGroup.Fill, OptionGroup.Width, OptionGroup.Opacity];
    private static readonly OptionGroup[] Text =
        [OptionGroup.Colour, OptionGroup.Fill, OptionGroup.Border, OptionGroup.Opacity, OptionGroup.Font, OptionGroup.Size, OptionGroup.Emphasis, OptionGroup.Align, OptionGroup.Gap];

    /// <summary>The groups that give way when the bar is narrow, first to last; the colour and the stamp never do.</summary>
    public static readonly IReadOnlyList<OptionGroup> GiveWayOrder =
    [
        OptionGroup.Gap, OptionGroup.Leader, OptionGroup.Align, OptionGroup.Emphasis, OptionGroup.Ends,
        OptionGroup.Cloud, OptionGroup.Border, OptionGroup.Opacity, OptionGroup.Font, OptionGroup.Size,
        OptionGroup.Width, OptionGroup.Fill,
    ];

    /// <summary>The option groups a markup type offers, in bar order; none for a type with no style of its own.</summary>
    public static IEnumerable<OptionGroup> For(string type) => type switch
    {
        "text" => Text,
        "callout" => [.. Text.Where(g => g != OptionGroup.Gap && g != OptionGroup.Border), OptionGroup.Width, OptionGroup.Leader],
        "cloudCallout" => [.. Text.Where(g => g != OptionGroup.Gap && g != OptionGroup.Border), OptionGroup.Width, OptionGroup.Leader, OptionGroup.Cloud],
        "line" or "arrow" or "polyline" or "measureLength" or "measurePolylength" or "measureAngle" or "measureRadius" => Line,
        "rect" or "ellipse" or "measureArea" or "measurePerimeter" or "measureVolume" => Shape,
        "polygon" or "cloud" or "revcloud" => [.. Shape, OptionGroup.Cloud],
        "pen" => [OptionGroup.Colour, OptionGroup.Width, OptionGroup.Opacity],
        "highlight" => [OptionGroup.Colour, OptionGroup.Opacity],
        "measureCount" => [OptionGroup.Colour, OptionGroup.Size],
        "stamp" => [OptionGroup.Opacity, OptionGroup.Size],
        "redact" => [OptionGroup.Fill],
        "multiple" => [OptionGroup.Colour, OptionGroup.Opacity],
        _ => [],
    };

    /// <summary>The groups only the tool itself has, beyond its markup's: the pen's, Ortho's, the eraser's, the stencil's.</summary>
    public static IEnumerable<OptionGroup> ToolGroups(string tool) => tool switch
    {
        "pen" => [OptionGroup.Pen, OptionGroup.Favourites, OptionGroup.Ortho],
        "line" or "arrow" or "polyline" or "polygon" or "measureLength" or "measurePolylength" or "measureArea" or "measurePerimeter" => [OptionGroup.Ortho],
        "highlight" => [OptionGroup.Highlighter],
        "eraser" => [OptionGroup.Eraser],
        _ => [],
    };

    /// <summary>What the bar shows, as the Linux row works it out: with nothing selected the tool's groups
    /// (a stamp not yet placed has no size) and its own; else the groups of the type the selection shares,
    /// titled by its subject, its tool or its count. A restricted edition shows none.</summary>
    public static OptionsState StateFor(string tool, IReadOnlyList<(string Type, string Subject)> selected, bool restricted)
    {
        if (selected.Count == 0)
            return new(Tools.Find(tool)?.Title ?? tool,
                restricted ? [] : [.. For(tool).Where(g => tool != "stamp" || g != OptionGroup.Size), .. ToolGroups(tool)], tool == "stamp");
        string shared = selected.Count == 1 ? selected[0].Type : OptionsModel.SharedType(selected.Select(t => t.Type));
        string title = selected.Count != 1 ? $"{selected.Count} markups"
            : selected[0].Subject is { Length: > 0 } subject ? subject : Tools.Find(shared)?.Title ?? shared;
        return new(title, restricted ? [] : [.. For(shared)], shared == "stamp", Selection: true);
    }

    /// <summary>What setStyle is told along with a patch from the bar: it edits the selection as one undo step.</summary>
    public static JsonObject EditOptions() => new() { ["record"] = true };

    /// <summary>Border on draws the box in the stroke colour; off takes it away.</summary>
    public static JsonObject BorderPatch(bool on, string stroke) =>
        on ? new JsonObject { ["border"] = true, ["stroke"] = stroke } : new JsonObject { ["border"] = false };

    /// <summary>Whether Bold shows pressed: what the style says, else on for a stamp (stamps start bold).</summary>
    public static bool BoldShown(bool given, bool bold, bool stamp) => given ? bold : stamp;

    /// <summary>The picker's rows: the recent stamps, the library, the user's own, each under its heading, then More Stamps….</summary>
    public static IReadOnlyList<StampRow> StampRows(StampPicker.StampChoices choices)
    {
        var rows = new List<StampRow>();
        void Section(string title, IReadOnlyList<ToolPreset> stamps)
        {
            if (stamps.Count == 0) return;
            rows.Add(new StampRow(title, null!, StampRowKind.Header));
            rows.AddRange(stamps.Select(p => new StampRow(p.Name, p, StampRowKind.Stamp, StampPicker.Key(p))));
        }
        Section("Recent", choices.Recent);
        Section("Stamps", choices.Library);
        Section("My Stamps", choices.Mine);
        rows.Add(new StampRow("More Stamps…", null!, StampRowKind.More));
        return rows;
    }

    /// <summary>The row of the stamp with that key; −1 when none has it.</summary>
    public static int StampIndex(IReadOnlyList<StampRow> rows, string? key) =>
        key is null ? -1 : rows.ToList().FindIndex(r => r.Kind == StampRowKind.Stamp && r.Key == key);

    /// <summary>The hot colour swatches' size and gap: smaller in the narrow options column.</summary>
    public static double SwatchSize(bool column, int count) => column ? Math.Clamp(132.0 / Math.Max(1, count) - 4, 12, 20) : 20;

    public static double SwatchGap(bool column) => column ? 4 : 6;

    /// <summary>The bar's caption tip: what the options act on.</summary>
    public static string CaptionTip(bool forSelection, string title) =>
        forSelection ? $"Changes apply to the selection ({title})" : $"Options for new markups made with {title}";

    /// <summary>The column heading when the tool or selection has no options.</summary>
    public static string NoOptionsTitle(string title) => $"{title}: no options";
}
