using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The document's custom columns: their types, the editor's choices, the list of columns a
/// markup shows (the document's, then any other the markup holds), their JSON for the page, and
/// the check of a formula.
/// </summary>
internal static class CustomColumns
{
    public static readonly IReadOnlyList<(string Name, string Title)> Types =
    [
        ("text", "Text"), ("number", "Number"), ("choice", "Choice"), ("checkbox", "Checkbox"), ("formula", "Formula"),
    ];

    /// <summary>The decimals drop-down: "Auto" (as many as the value has), then 0 to 4.</summary>
    public static readonly IReadOnlyList<string> DecimalsChoices = ["Auto", "0", "1", "2", "3", "4"];

    /// <summary>The units offered for a number or formula; the empty one is no unit.</summary>
    public static readonly IReadOnlyList<string> Units = ["", "ft", "in", "m", "mm", "sq ft", "m²", "cu yd", "m³", "ea", "$", "%"];

    public static string TypeTitle(string? type) =>
        Types.FirstOrDefault(t => t.Name == type).Title ?? "Text";

    public static bool UsesOptions(string? type) => type == "choice";
    public static bool UsesFormula(string? type) => type == "formula";
    public static bool UsesUnit(string? type) => type is "number" or "formula";

    public static int DecimalsIndex(int? decimals) =>
        decimals is { } d ? Math.Clamp(d, 0, DecimalsChoices.Count - 2) + 1 : 0;

    public static int? DecimalsFromIndex(int index) =>
        index <= 0 ? null : Math.Min(index, DecimalsChoices.Count - 1) - 1;

    /// <summary>The name the list shows: the column's, or "Untitled" while it has none.</summary>
    public static string ListName(ColumnDef def) => def.Name.Trim().Length > 0 ? def.Name.Trim() : "Untitled";

    /// <summary>What the list row shows, to tell when it must be redrawn.</summary>
    public static string ListText(ColumnDef def) => ListName(def) + "\u0001" + TypeTitle(def.Type);

    /// <summary>A choice column's options as typed: separated by commas.</summary>
    public static string ChoicesText(ColumnDef def) => string.Join(", ", def.Options ?? []);

    /// <summary>Options from typed text: split at commas, trimmed, blanks and repeats dropped; null when none.</summary>
    public static IReadOnlyList<string>? ParseChoices(string? text)
    {
        var list = (text ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0)
            .Distinct(StringComparer.Ordinal).ToList();
        return list.Count > 0 ? list : null;
    }

    /// <summary>A new text column with a key and name no other column has ("Column 3" after two).</summary>
    public static ColumnDef NewColumn(IReadOnlyCollection<ColumnDef> defs)
    {
        int n = defs.Count + 1;
        while (defs.Any(d => d.Key == Key(n) || string.Equals(d.Name.Trim(), Name(n), StringComparison.OrdinalIgnoreCase))) n++;
        return new ColumnDef(Key(n), Name(n), "text", null, "", "", null);

        static string Key(int i) => "c" + i.ToString(CultureInfo.InvariantCulture);
        static string Name(int i) => "Column " + i.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The columns shown: the document's in order, then a text column for each other key a
    /// markup holds (named as its key), each key once.
    /// </summary>
    public static List<ColumnDef> Effective(IEnumerable<ColumnDef>? defs, IEnumerable<string> keys)
    {
        var list = new List<ColumnDef>();
        foreach (var d in defs ?? [])
            if (d.Key.Length > 0 && list.All(c => c.Key != d.Key)) list.Add(d);
        foreach (var k in keys)
            if (!string.IsNullOrEmpty(k) && list.All(c => c.Key != k))
                list.Add(new ColumnDef(k, k, "text", null, "", "", null));
        return list;
    }

    /// <summary>The columns as the page keeps them: [{key, name, type, options?, formula?, unit?, decimals?}].</summary>
    public static JsonArray ToJson(IEnumerable<ColumnDef>? defs)
    {
        var array = new JsonArray();
        foreach (var d in defs ?? [])
        {
            var o = new JsonObject { ["key"] = d.Key, ["name"] = d.Name, ["type"] = d.Type };
            if (UsesOptions(d.Type) && d.Options is { Count: > 0 } options)
                o["options"] = new JsonArray(options.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
            if (UsesFormula(d.Type)) o["formula"] = d.Formula;
            if (UsesUnit(d.Type) && d.Unit.Length > 0) o["unit"] = d.Unit;
            if (UsesUnit(d.Type) && d.Decimals is { } dec) o["decimals"] = dec;
            array.Add(o);
        }
        return array;
    }

    /// <summary>Columns read from the page's JSON; entries without a key are skipped, an unknown type reads as text.</summary>
    public static List<ColumnDef> FromJson(JsonNode? node)
    {
        var list = new List<ColumnDef>();
        foreach (var item in node as JsonArray ?? [])
        {
            if (item is not JsonObject o) continue;
            string key = Str(o["key"]);
            if (key.Length == 0 || list.Any(d => d.Key == key)) continue;
            string type = Str(o["type"]);
            if (Types.All(t => t.Name != type)) type = "text";
            IReadOnlyList<string>? options = o["options"] is JsonArray a
                ? a.Select(Str).Where(s => s.Length > 0).ToList() : null;
            int? decimals = o["decimals"] is JsonValue v && v.TryGetValue(out double dd) ? (int)dd : null;
            string name = Str(o["name"]);
            list.Add(new ColumnDef(key, name.Length > 0 ? name : key, type,
                options is { Count: > 0 } ? options : null, Str(o["formula"]), Str(o["unit"]), decimals));
        }
        return list;

        static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : "";
    }

    /// <summary>The script asking the page to compile a formula against the columns; it answers with the error ("" when fine).</summary>
    public static string CheckScript(string formula, IEnumerable<ColumnDef> defs, string key) =>
        Js.Value("checkFormula", formula, ToJson(defs), key);

    /// <summary>
    /// The editor's note for a formula and the page's answer: nothing for a blank formula, a
    /// notice when the page couldn't check it, "reads" when fine, else the error.
    /// </summary>
    public static (string Text, bool IsError) Check(string? formula, string? code)
    {
        if (string.IsNullOrWhiteSpace(formula)) return ("", false);
        if (code == null) return ("The formula is checked when markups are computed.", false);
        if (code.Length == 0) return ("The formula reads.", false);
        return (code, true);
    }
}
