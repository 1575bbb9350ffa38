using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The Markups List's named views. Built-in views ship with the app; the stored list holds the
/// user's own views and any built-in the user saved over (which Reset takes back out). Names
/// match regardless of case.
/// </summary>
internal static class ListViews
{
    /// <summary>The views that ship, in menu order.</summary>
    public static IReadOnlyList<SavedListView> Builtins =>
    [
        new("All Markups", new ListArrangement()),
        new("Measurements", new ListArrangement { MeasurementsOnly = true, Sort = "subject" }),
        RfiRules.View,
    ];

    /// <summary>The views as saved in the settings.</summary>
    public static List<SavedListView> Stored
    {
        get => Parse(AppSettings.ListViewsJson);
        set => AppSettings.ListViewsJson = Serialize(value);
    }

    /// <summary>Views as JSON: an array of { name, arrangement }.</summary>
    public static string Serialize(IEnumerable<SavedListView> views)
    {
        var array = new JsonArray();
        foreach (var v in views)
            array.Add(new JsonObject
            {
                ["name"] = v.Name,
                ["arrangement"] = JsonNode.Parse(v.Arrangement.ToJson()),
            });
        return array.ToJsonString();
    }

    /// <summary>Views read from JSON; entries without a name or that do not read are skipped.</summary>
    public static List<SavedListView> Parse(string? json)
    {
        var views = new List<SavedListView>();
        if (string.IsNullOrWhiteSpace(json)) return views;
        JsonArray? array;
        try { array = JsonNode.Parse(json) as JsonArray; }
        catch (JsonException) { return views; }
        foreach (var node in array ?? [])
        {
            if (node is not JsonObject o || CleanName((string?)(o["name"] as JsonValue)) is not { } name) continue;
            if (ListArrangement.FromJson(o["arrangement"]?.ToJsonString()) is not { } a) continue;
            if (views.Any(v => Same(v.Name, name))) continue;
            views.Add(new SavedListView(name, a));
        }
        return views;
    }

    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>A name as views keep it: trimmed, inner runs of space made one; null when empty.</summary>
    public static string? CleanName(string? name)
    {
        if (name == null) return null;
        var clean = string.Join(" ", name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return clean.Length == 0 ? null : clean;
    }

    /// <summary>A stored current-view name under its present name (kept as it is today).</summary>
    public static string Renamed(string name) => name;

    public static bool IsBuiltin(string? name) => Builtins.Any(b => Same(b.Name, name));

    /// <summary>The built-in view of that name as it ships.</summary>
    public static SavedListView? Builtin(string? name) => Builtins.FirstOrDefault(b => Same(b.Name, name));

    /// <summary>Whether a built-in has been saved over.</summary>
    public static bool IsChanged(IEnumerable<SavedListView> stored, string? name) =>
        IsBuiltin(name) && stored.Any(v => Same(v.Name, name));

    /// <summary>The views the menu lists: the built-ins (as saved over, if so), then the user's own in stored order.</summary>
    public static List<SavedListView> Effective(IEnumerable<SavedListView> stored)
    {
        var list = stored.ToList();
        var views = Builtins.Select(b => list.FirstOrDefault(v => Same(v.Name, b.Name)) is { } over
            ? new SavedListView(b.Name, over.Arrangement) : b).ToList();
        views.AddRange(list.Where(v => !IsBuiltin(v.Name)));
        return views;
    }

    /// <summary>The view of that name, stored or built in.</summary>
    public static SavedListView? Find(IEnumerable<SavedListView> stored, string? name) =>
        name == null ? null : Effective(stored).FirstOrDefault(v => Same(v.Name, name));

    /// <summary>The views with the arrangement saved under the name, over a view of that name (whose spelling stays).</summary>
    public static List<SavedListView> Save(IEnumerable<SavedListView> stored, string name, ListArrangement arrangement)
    {
        var list = stored.ToList();
        string clean = CleanName(name) ?? name;
        int at = list.FindIndex(v => Same(v.Name, clean));
        string keep = at >= 0 ? list[at].Name : Builtin(clean)?.Name ?? clean;
        var view = new SavedListView(keep, arrangement);
        if (at >= 0) list[at] = view; else list.Add(view);
        return list;
    }

    /// <summary>A user's view renamed; null when the new name is empty, built in or another view's.</summary>
    public static List<SavedListView>? Rename(IEnumerable<SavedListView> stored, string name, string? newName)
    {
        var list = stored.ToList();
        var clean = CleanName(newName);
        int at = list.FindIndex(v => Same(v.Name, name));
        if (clean == null || at < 0 || IsBuiltin(name) || IsBuiltin(clean)) return null;
        if (list.Where((v, i) => i != at).Any(v => Same(v.Name, clean))) return null;
        list[at] = list[at] with { Name = clean };
        return list;
    }

    /// <summary>The views without the one of that name.</summary>
    public static List<SavedListView> Delete(IEnumerable<SavedListView> stored, string name) =>
        stored.Where(v => !Same(v.Name, name)).ToList();

    /// <summary>The views with a built-in back to how it ships (the saved-over copy dropped).</summary>
    public static List<SavedListView> Reset(IEnumerable<SavedListView> stored, string name) =>
        IsBuiltin(name) ? Delete(stored, name) : stored.ToList();

    /// <summary>
    /// The view the list matches now: the last chosen one when it still matches, else the first
    /// that does; null when none. The scope counts only while a set is open; a view without a
    /// table layout matches any table.
    /// </summary>
    public static string? Current(IEnumerable<SavedListView> stored, ListArrangement now, string? last, bool hasSet)
    {
        var views = Effective(stored);
        bool Matches(SavedListView v)
        {
            var a = v.Arrangement;
            var n = now with
            {
                Table = a.Table == null ? null : now.Table,
                Columns = a.Columns,
                WholeSet = hasSet && now.WholeSet,
            };
            return n.Same(a with { WholeSet = hasSet && a.WholeSet });
        }
        if (last != null && views.FirstOrDefault(v => Same(v.Name, last)) is { } l && Matches(l)) return l.Name;
        return views.FirstOrDefault(Matches)?.Name;
    }

    /// <summary>The rows the view's row filters leave, in their order.</summary>
    public static List<MarkupRow> FilterRows(IEnumerable<MarkupRow> rows, ListArrangement a) =>
        a.HasRowFilters ? rows.Where(r => ListFilter.Passes(r, a)).ToList() : rows.ToList();

    /// <summary>What a view does, in words, for the Manage Views sheet and tips.</summary>
    public static string Describe(SavedListView view)
    {
        var a = view.Arrangement;
        var parts = new List<string>();
        var sort = MarkupList.Sorts.FirstOrDefault(s => s.Sort == a.Sort).Name;
        if (sort != null) parts.Add(sort + (a.Groups ? ", grouped" : ""));
        if (a.Statuses.Count > 0) parts.Add("status " + string.Join(", ", a.Statuses));
        if (a.Authors.Count > 0) parts.Add("author " + string.Join(", ", a.Authors));
        if (a.Sheets.Count > 0) parts.Add((a.Sheets.Count == 1 ? "sheet " : "sheets ") + string.Join(", ", a.Sheets));
        if (a.Layers.Count > 0) parts.Add((a.Layers.Count == 1 ? "layer " : "layers ") + string.Join(", ", a.Layers));
        if (a.MeasurementsOnly) parts.Add("measurements only");
        if (a.PhotosOnly) parts.Add("with photos");
        if (a.RfiOnly) parts.Add("RFIs and submittals only");
        if (a.Filter.Length > 0) parts.Add("matching \u201c" + a.Filter + "\u201d");
        if (a.ChangedSince is { } since)
            parts.Add("changed since " + since.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));
        if (a.ModifiedBy) parts.Add("modified-by shown");
        if (a.WholeSet) parts.Add("whole set");
        if (parts.Count == 0) return "";
        var text = string.Join("; ", parts);
        return char.ToUpper(text[0], CultureInfo.CurrentCulture) + text[1..] + ".";
    }
}
