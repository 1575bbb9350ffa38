using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The Properties pane's sections: their ids, titles and whether they offer an "n empty" link;
/// the stored id lists cleaned; how far to scroll to bring one into view; and which section to
/// follow when the selection's kinds change.
/// </summary>
internal static class PropertiesSections
{
    public sealed record Section(string Id, string Title, bool CanHideEmpty);

    public static readonly IReadOnlyList<Section> All =
    [
        new("stamp", "Stamp", false),
        new("style", "Style", false),
        new("text", "Text", false),
        new("measurement", "Measurement", false),
        new("position", "Position", false),
        new("organise", "Organise", true),
        new("people", "People", true),
    ];

    public static Section? Find(string? id) => All.FirstOrDefault(s => s.Id == id);

    /// <summary>The empty link's caption: how many rows it will show, or 'Hide empty' while they are showing.</summary>
    public static string EmptyLinkText(int count, bool showing) => showing ? "Hide empty" : $"{count} empty";

    /// <summary>The empty link's tooltip: what a click does.</summary>
    public static string EmptyLinkTip(bool showing) =>
        showing ? "Leave out the rows with nothing in them" : "Show the rows with nothing in them (to fill one in)";

    /// <summary>What a section shows: its caption while any row is, its rows unless folded, its empty
    /// rows only when asked, and its 'n empty' link.</summary>
    public sealed record Outcome(bool CaptionVisible, bool Folded, int EmptyCount,
        bool LinkVisible, string LinkText, string LinkTip, HashSet<string> HiddenRows);

    /// <summary>
    /// A section's outcome for the rows (by key) its own rules left visible and the markups selected.
    /// A row is empty as MainWindow's pane counts it: layer, space or label blank on every selected
    /// markup (only the layer when all are redaction marks); replies none on the one selected.
    /// </summary>
    public static Outcome Evaluate(Section section, HashSet<string> rows, IReadOnlyList<string> collapsed,
        IReadOnlyList<string> showEmpty, IReadOnlyList<JsonObject> selected)
    {
        bool marks = selected.Count > 0 && selected.All(Redaction.IsMark);
        bool Empty(string key) => key switch
        {
            "layer" or "space" or "label" => selected.Count > 0 && (key == "layer" || !marks)
                && selected.All(m => PageTools.Str(m[key]).Trim().Length == 0),
            "replies" => selected.Count == 1 && selected[0]["replies"] is not JsonArray { Count: > 0 },
            _ => false,
        };
        var empty = rows.Where(Empty).ToList();
        bool folded = collapsed.Contains(section.Id), showing = showEmpty.Contains(section.Id);
        var hidden = new HashSet<string>(folded ? rows : showing ? Enumerable.Empty<string>() : empty, StringComparer.Ordinal);
        return new(rows.Count > 0, folded, empty.Count,
            section.CanHideEmpty && !folded && (showing || empty.Count > 0),
            EmptyLinkText(empty.Count, showing), EmptyLinkTip(showing), hidden);
    }

    /// <summary>Stored ids kept when a section has them, each once, in the order given.</summary>
    public static IReadOnlyList<string> Ids(IEnumerable<string>? ids) =>
        (ids ?? []).Where(id => Find(id) != null).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>The ids with one added, or taken out when it is there.</summary>
    public static IReadOnlyList<string> Toggle(IEnumerable<string> ids, string id)
    {
        var list = Ids(ids).ToList();
        if (!list.Remove(id)) list.Add(id);
        return list;
    }

    /// <summary>
    /// Where to scroll so a section shows: null when its header and body already lie inside the
    /// view (less the margin); else just far enough down to show its bottom, but never so far
    /// that its header leaves the top; clamped to what the content can scroll.
    /// </summary>
    public static double? ScrollTarget(double header, double top, double bottom, double from,
        double page, double upper, double margin)
    {
        top = Math.Min(top, header);
        double viewTop = from + margin, viewBottom = from + page - margin;
        if (top >= viewTop && bottom <= viewBottom) return null;
        double to = top < viewTop ? top - margin : Math.Min(bottom - page + margin, top - margin);
        to = Math.Clamp(to, 0, Math.Max(0, upper - page));
        return Math.Abs(to - from) < 0.5 ? null : to;
    }

    // The ids are InspectorSections' (Stamp, Style, Text, Measurement, Position, Organise, People).
    /// <summary>The section a selection of these kinds is about: text, measurement, stamp, else style.</summary>
    public static string SectionFor(IReadOnlyCollection<string> types)
    {
        if (types.Count > 0 && types.All(Measure.IsMeasureType)) return "measurement";
        if (types.Count > 0 && types.All(t => t == "stamp")) return "stamp";
        if (types.Count > 0 && types.All(t => t is "text" or "callout" or "note")) return "text";
        return "style";
    }

    /// <summary>
    /// Keyboard following: a section to reveal only when the kinds selected change to a new
    /// make-up, the keyboard is not in a pane field, and that section isn't folded. An empty
    /// selection forgets the last make-up.
    /// </summary>
    public sealed class Follow
    {
        private string _last = "";

        public string? Next(IEnumerable<string> types, IReadOnlyList<string> collapsed, bool keyboardInPane)
        {
            var kinds = types.Distinct(StringComparer.Ordinal).OrderBy(t => t, StringComparer.Ordinal).ToList();
            var key = string.Join("\u0001", kinds);
            bool changed = key != _last;
            _last = key;
            if (kinds.Count == 0 || !changed || keyboardInPane) return null;
            var id = SectionFor(kinds);
            return collapsed.Contains(id) ? null : id;
        }
    }
}
