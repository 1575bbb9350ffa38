using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Numbered boxes (Sequence…, Properties ▸ Numbering): the formats and box kinds, a value written in
/// a format, the New Sequence form's defaults and the tool it makes, the inspector's patches, and the calls
/// into the page's window.allelin.sequence and renumber.</summary>
internal static class Sequences
{
    public sealed record Defaults(string Name, string Prefix, int Start, int Step, int Padding, int Format, int Kind, bool Keep);

    public static readonly Defaults DialogDefaults = new("Doors", "D-", 1, 1, 2, 0, 0, true);

    /// <summary>The formats: the id kept with a sequence, the title offered.</summary>
    public static readonly IReadOnlyList<(string Id, string Title)> Formats =
        [("1", "1, 2, 3"), ("A", "A, B, C"), ("a", "a, b, c"), ("I", "I, II, III")];

    /// <summary>The boxes a sequence places: the markup type, the title offered.</summary>
    public static readonly IReadOnlyList<(string Type, string Title)> Kinds = [("text", "Text box"), ("callout", "Callout")];

    /// <summary>The orders Renumber can follow.</summary>
    public static readonly IReadOnlyList<(string Id, string Title)> RenumberChoices =
        [("position", "By Position (left to right, then down)"), ("placed", "By Order (as placed)")];

    /// <summary>The line spacings offered: the title and the multiple of the font size.</summary>
    public static readonly IReadOnlyList<(string, double)> Spacings = [("Single", 1.0), ("1.15", 1.15), ("1.5", 1.5), ("Double", 2.0)];

    /// <summary>The page's answer to the detect script: five sequence functions, count.selectAll, renumber.</summary>
    public static (bool Sequences, bool Counts, bool Renumber) ParseDetect(string raw)
    {
        try
        {
            if (JsonNode.Parse(raw) is JsonArray a && a.Count >= 7)
            {
                bool Flag(int i) => a[i] is JsonValue v && v.TryGetValue<bool>(out var on) && on;
                return (Enumerable.Range(0, 5).All(Flag), Flag(5), Flag(6));
            }
        }
        catch (JsonException) { }
        return (false, false, false);
    }

    /// <summary>The document's sequences as sequence.list() answers them: [{ key, name, prefix, suffix,
    /// start, step, padding, format, next }] (or that as a JSON string inside); unreadable is none.</summary>
    public static Dictionary<string, SequenceDef> ParseList(string raw)
    {
        var list = new Dictionary<string, SequenceDef>(StringComparer.Ordinal);
        try
        {
            var node = JsonNode.Parse(raw);
            if (node is JsonValue v && v.TryGetValue<string>(out var inner)) node = JsonNode.Parse(inner);
            foreach (var o in (node as JsonArray ?? []).OfType<JsonObject>())
            {
                var key = Markup.Text(o, "key");
                if (key.Length == 0) continue;
                var start = PageTools.Int(o["start"], 1);
                list[key] = new SequenceDef(Markup.Text(o, "name"), Markup.Text(o, "prefix"), Markup.Text(o, "suffix"), start,
                    PageTools.Int(o["step"], 1), Math.Clamp(PageTools.Int(o["padding"], 0), 0, 9),
                    Markup.Text(o, "format") is { Length: > 0 } f ? f : "1", PageTools.Int(o["next"], start));
            }
        }
        catch (JsonException) { }
        return list;
    }

    public static string FormatId(int index) => Formats[Math.Clamp(index, 0, Formats.Count - 1)].Id;

    /// <summary>A value written in a format: 7 as "07" (padding 2), "G", "g" or "VII".</summary>
    public static string Write(int value, string format, int padding = 0) => format switch
    {
        "A" => Letters(value),
        "a" => Letters(value).ToLowerInvariant(),
        "I" => Roman(value),
        _ => value.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Clamp(padding, 0, 9), '0'),
    };

    private static string Letters(int value)
    {
        if (value < 1) return value.ToString(CultureInfo.InvariantCulture);
        var text = new StringBuilder();
        for (var n = value; n > 0; n = (n - 1) / 26) text.Insert(0, (char)('A' + (n - 1) % 26));
        return text.ToString();
    }

    private static readonly (int Value, string Text)[] Numerals =
        [(1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"), (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I")];

    private static string Roman(int value)
    {
        if (value < 1 || value > 3999) return value.ToString(CultureInfo.InvariantCulture);
        var text = new StringBuilder();
        foreach (var (v, t) in Numerals) while (value >= v) { text.Append(t); value -= v; }
        return text.ToString();
    }

    /// <summary>A value typed in a format; null when it isn't one.</summary>
    public static int? Read(string text, string format)
    {
        var t = text.Trim();
        if (t.Length == 0) return null;
        if (format is "A" or "a")
        {
            if (!t.All(char.IsAsciiLetter)) return null;
            var n = 0;
            foreach (var c in t.ToUpperInvariant()) n = n * 26 + (c - 'A' + 1);
            return n;
        }
        if (format == "I")
        {
            var rest = t.ToUpperInvariant();
            var n = 0;
            foreach (var (v, s) in Numerals) while (rest.StartsWith(s, StringComparison.Ordinal)) { n += v; rest = rest[s.Length..]; }
            return rest.Length == 0 && n > 0 ? n : null;
        }
        return int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    public static SequenceDef Build(SequenceRequest r)
        => new(r.Name.Trim(), r.Prefix, "", r.Start, r.Step == 0 ? 1 : r.Step, Math.Clamp(r.Padding, 0, 9), FormatId(r.Format), r.Start);

    /// <summary>The first <paramref name="count"/> values from <paramref name="from"/>: "D-01, D-02, D-03 …".</summary>
    public static string Preview(SequenceDef def, int from, int count)
        => string.Join(", ", Enumerable.Range(0, Math.Max(1, count)).Select(i => def.Prefix + Write(from + i * def.Step, def.Format, def.Padding) + def.Suffix)) + " …";

    public static string PreviewText(SequenceDef def) => Preview(def, def.Start, 3);

    public static string NextText(SequenceDef def) => Write(def.Next, def.Format, def.Padding);

    /// <summary>The tool a New Sequence makes: its box type with the style given and the sequence it numbers
    /// by; null when no such tool can be made.</summary>
    public static ToolPreset? NewEntry(SequenceRequest r, JsonObject structure)
    {
        var def = Build(r);
        var json = new JsonObject
        {
            ["name"] = def.Name.Length > 0 ? def.Name : PreviewText(def),
            ["type"] = r.Type,
            ["style"] = structure.DeepClone(),
            ["preset"] = new JsonObject
            {
                ["sequence"] = new JsonObject
                {
                    ["name"] = def.Name, ["prefix"] = def.Prefix, ["start"] = def.Start, ["step"] = def.Step,
                    ["padding"] = def.Padding, ["format"] = def.Format,
                },
            },
        };
        return ToolPreset.Parse(json.ToJsonString());
    }

    public static string GapTitle(SequenceGap gap)
        => gap.Sequence.Length > 0 ? $"Renumber “{gap.Sequence}”?" : "Renumber the sequence?";

    public static string GapBody(SequenceGap gap)
        => (gap.Value.Length > 0 ? $"Deleting {gap.Value} left a gap in the numbers." : "A deletion left a gap in the numbers.")
           + " Renumber closes it; the boxes after it take the values before them.";

    public static string GapRenumberScript(SequenceGap gap)
        => $"window.allelin.renumber({new JsonObject { ["sequence"] = gap.Sequence, ["after"] = gap.After, ["by"] = "placed" }.ToJsonString()}); 0";

    /// <summary>Renumbers the selected boxes (all of the sequence when one box is selected) in the chosen order.</summary>
    public static string RenumberScript(IReadOnlyList<JsonObject> selected, IReadOnlyList<string> ids, string by)
    {
        var o = new JsonObject { ["by"] = by };
        if (selected.Count == 1 && selected[0]["sequence"] is JsonObject s) o["sequence"] = Markup.Text(s, "key");
        else o["ids"] = new JsonArray([.. ids.Select(i => (JsonNode)i)]);
        return $"window.allelin.renumber({o.ToJsonString()}); 0";
    }

    public static string NumberedScript(IReadOnlyList<string> ids, bool on)
        => $"window.allelin.sequence.{(on ? "attach" : "detach")}({JsonSerializer.Serialize(ids)}); 0";

    /// <summary>Sets the value the next box of a sequence takes; null when the text isn't a value of its format.</summary>
    public static string? SetNextScript(string key, string text, string format)
        => Read(text, format) is { } next
            ? $"window.allelin.sequence.set({JsonSerializer.Serialize(key)}, {{ next: {next.ToString(CultureInfo.InvariantCulture)} }}); 0"
            : null;

    /// <summary>The selected boxes that carry a sequence.</summary>
    public static List<string> WithSequence(IReadOnlyList<JsonObject> selected)
        => selected.Where(m => m["sequence"] is JsonObject).Select(Markup.Id).Where(i => i.Length > 0).ToList();

    /// <summary>Sets one member of the box's sequence object.</summary>
    public static void SetField(JsonObject markup, string key, JsonNode? value) =>
        Markup.PatchInto(markup, "sequence", new JsonObject { [key] = value?.DeepClone() });

    public static JsonObject PrefixPatch(string text) => new() { ["prefix"] = text };

    public static JsonObject SuffixPatch(string text) => new() { ["suffix"] = text };

    public static JsonObject FormatPatch(int index) => new() { ["format"] = FormatId(index) };

    /// <summary>A step other than 0; null for anything else.</summary>
    public static JsonObject? StepPatch(string text)
        => int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n != 0 ? new() { ["step"] = n } : null;

    /// <summary>Padding of 0 to 9 digits; null for anything else.</summary>
    public static JsonObject? PaddingPatch(string text)
        => int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n is >= 0 and <= 9 ? new() { ["padding"] = n } : null;

    /// <summary>The spacing titles with the one a line height shows (a height not offered is listed after them).</summary>
    public static (IReadOnlyList<string> Titles, int Preset) SpacingList(double? lineHeight)
    {
        var titles = Spacings.Select(s => s.Item1).ToList();
        var at = Spacings.ToList().FindIndex(s => Math.Abs(s.Item2 - (lineHeight ?? 1.0)) < 0.005);
        if (at >= 0) return (titles, at);
        titles.Add(lineHeight!.Value.ToString("0.##", CultureInfo.InvariantCulture));
        return (titles, titles.Count - 1);
    }

    /// <summary>A spacing offered; null for the listed custom height.</summary>
    public static JsonObject? SpacingPatch(int index)
        => index >= 0 && index < Spacings.Count ? new() { ["lineHeight"] = Spacings[index].Item2 } : null;

    private static bool Numberable(string type) => Kinds.Any(k => k.Type == type);

    /// <summary>Which text rows the inspector shows: spacing for text boxes, numbering when every selected
    /// box can be numbered (or the tool makes such boxes), and the sequence's details when one is numbered.</summary>
    public static (bool Spacing, bool Numbered, bool Details) TextRows(IReadOnlyList<JsonObject> selection, string tool)
    {
        var numberable = selection.Count > 0 ? selection.All(m => Numberable(Markup.Type(m))) : Numberable(tool);
        var spacing = selection.Count > 0 ? selection.Any(m => Numberable(Markup.Type(m))) : Numberable(tool);
        return (spacing, numberable, numberable && selection.Any(m => m["sequence"] is JsonObject));
    }
}
