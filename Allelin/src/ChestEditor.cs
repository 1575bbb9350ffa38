using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The Tool Chest as the manager edits it: the stored entries (one tool preset each, its set in
/// "set") grouped into sets. "My Tools" comes first and holds the tools without a set; the other
/// sets keep the order in which their first tool was stored. <see cref="Flatten"/> gives the
/// entries back in that order.
/// </summary>
internal sealed class ChestEditor
{
    private readonly List<ChestSet> _sets = new();

    public ChestEditor(IEnumerable<string> entries) => Load(entries);

    public IReadOnlyList<ChestSet> Sets => _sets;

    /// <summary>Replaces the sets with those of the stored entries; entries that aren't JSON objects are dropped.</summary>
    public void Load(IEnumerable<string> entries)
    {
        _sets.Clear();
        _sets.Add(new ChestSet(""));
        foreach (string json in entries)
        {
            JsonObject? entry;
            try { entry = JsonNode.Parse(json) as JsonObject; }
            catch (JsonException) { continue; }
            if (entry is not null) Add(entry);
        }
    }

    /// <summary>Whether the stored entries are exactly the ones this editor would store.</summary>
    public bool SameAs(IEnumerable<string> entries) => Flatten().SequenceEqual(entries, StringComparer.Ordinal);

    /// <summary>Every tool's entry with its set name, in set order.</summary>
    public IEnumerable<JsonObject> FlattenEntries() =>
        _sets.SelectMany(set => set.Tools.Select(tool => Stored(tool, set)));

    public IEnumerable<string> Flatten() => FlattenEntries().Select(e => e.ToJsonString());

    /// <summary>The entries of one set as they travel in a tool set export, each with the set's name.</summary>
    public static IEnumerable<JsonObject> ExportEntries(ChestSet set) => set.Tools.Select(tool => Stored(tool, set));

    public ChestSet? SetOf(ChestTool tool) => _sets.FirstOrDefault(s => s.Tools.Contains(tool));

    /// <summary>The set of that name, made (after the others) when there is none.</summary>
    public ChestSet SetNamed(string name)
    {
        name = name.Trim();
        if (_sets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) is { } found)
            return found;
        var set = new ChestSet(name);
        _sets.Add(set);
        return set;
    }

    /// <summary>Stores the detail fields; false when nothing changed. A blank name keeps the old one.</summary>
    public bool SetFields(ChestTool tool, string name, string subject, string comment)
    {
        bool changed = false;
        name = name.Trim();
        if (name.Length > 0) changed |= Put(tool.Entry, "name", name);
        changed |= Put(tool.Entry, "subject", subject.Trim());
        changed |= Put(tool.Entry, "comment", comment);
        return changed;
    }

    /// <summary>
    /// Renames a set. A name another set already has joins the two: the tools go to the end of
    /// that set, which is returned as the place the renamed set moved to; otherwise null.
    /// </summary>
    public ChestSet? RenameSet(ChestSet set, string name)
    {
        name = name.Trim();
        if (set.IsMine || name.Length == 0) return null;
        var other = _sets.FirstOrDefault(s => !ReferenceEquals(s, set)
                                              && string.Equals(s.Title, name, StringComparison.OrdinalIgnoreCase));
        if (other is null)
        {
            set.Name = name;
            return null;
        }
        other.Tools.AddRange(set.Tools);
        _sets.Remove(set);
        return other;
    }

    /// <summary>A copy of the tool, named "… copy", right after it in its set.</summary>
    public ChestTool Duplicate(ChestTool tool)
    {
        var copy = new ChestTool((JsonObject)tool.Entry.DeepClone());
        copy.Entry["name"] = tool.Name + " copy";
        var set = SetOf(tool) ?? _sets[0];
        set.Tools.Insert(set.Tools.IndexOf(tool) + 1, copy);
        return copy;
    }

    /// <summary>A copy of the set and its tools under a name no other set has, right after it.</summary>
    public ChestSet Duplicate(ChestSet set)
    {
        string name = set.Title + " copy";
        for (int n = 2; _sets.Any(s => string.Equals(s.Title, name, StringComparison.OrdinalIgnoreCase)); n++)
            name = $"{set.Title} copy {n}";
        var copy = new ChestSet(name);
        copy.Tools.AddRange(set.Tools.Select(t => new ChestTool((JsonObject)t.Entry.DeepClone())));
        _sets.Insert(_sets.IndexOf(set) + 1, copy);
        return copy;
    }

    public void Delete(ChestTool tool) => SetOf(tool)?.Tools.Remove(tool);

    /// <summary>Removes a set with its tools; "My Tools" stays.</summary>
    public void Delete(ChestSet set)
    {
        if (!set.IsMine) _sets.Remove(set);
    }

    /// <summary>Moves a tool to the end of another set; false when it is already there.</summary>
    public bool MoveToSet(ChestTool tool, ChestSet target) => MoveTool(tool, target, -1);

    /// <summary>
    /// Moves a tool into a set before the tool at <paramref name="index"/> (−1: to the end);
    /// false when nothing moves.
    /// </summary>
    public bool MoveTool(ChestTool tool, ChestSet set, int index)
    {
        if (SetOf(tool) is not { } from || !_sets.Contains(set)) return false;
        int old = from.Tools.IndexOf(tool);
        if (ReferenceEquals(from, set) && (index == old || (index < 0 && old == set.Tools.Count - 1))) return false;
        from.Tools.RemoveAt(old);
        // Inside one set the tools after the old place have moved up by one.
        if (ReferenceEquals(from, set) && index > old) index--;
        if (index < 0 || index > set.Tools.Count) set.Tools.Add(tool);
        else set.Tools.Insert(index, tool);
        return true;
    }

    /// <summary>
    /// Moves a set to the place of <paramref name="target"/> (null: to the end). "My Tools" stays
    /// first, so nothing moves onto or off its place. False when nothing moves.
    /// </summary>
    public bool MoveSet(ChestSet set, ChestSet? target)
    {
        if (set.IsMine || !_sets.Contains(set) || ReferenceEquals(set, target)) return false;
        int old = _sets.IndexOf(set);
        int to = target is null ? _sets.Count - 1 : Math.Max(1, _sets.IndexOf(target));
        if (to < 0 || to == old) return false;
        _sets.RemoveAt(old);
        _sets.Insert(Math.Min(to, _sets.Count), set);
        return true;
    }

    /// <summary>Adds the entries that aren't in the chest yet, each to its set; returns how many were added.</summary>
    public int Import(IEnumerable<JsonObject> incoming)
    {
        var have = new HashSet<string>(Flatten(), StringComparer.Ordinal);
        int added = 0;
        foreach (var entry in incoming)
        {
            var copy = (JsonObject)entry.DeepClone();
            // Compared in the stored form, the set name last.
            string set = copy["set"] is JsonValue v && v.TryGetValue(out string? s) ? s.Trim() : "";
            copy.Remove("set");
            if (set.Length > 0) copy["set"] = set;
            if (!have.Add(copy.ToJsonString())) continue;
            Add(copy);
            added++;
        }
        return added;
    }

    private void Add(JsonObject entry)
    {
        string set = entry["set"] is JsonValue v && v.TryGetValue(out string? s) ? s.Trim() : "";
        entry.Remove("set");
        (set.Length == 0 ? _sets[0] : SetNamed(set)).Tools.Add(new ChestTool(entry));
    }

    private static JsonObject Stored(ChestTool tool, ChestSet set)
    {
        var entry = (JsonObject)tool.Entry.DeepClone();
        entry.Remove("set");
        if (!set.IsMine) entry["set"] = set.Name;
        return entry;
    }

    private static bool Put(JsonObject entry, string key, string value)
    {
        string old = entry[key] is JsonValue v && v.TryGetValue(out string? s) ? s : "";
        if (old == value) return false;
        if (value.Length == 0) entry.Remove(key);
        else entry[key] = value;
        return true;
    }
}
