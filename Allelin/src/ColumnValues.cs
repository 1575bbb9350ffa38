using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// A custom column's value on a markup, for the Properties pane: as stored in the markup's
/// <c>columns</c> (a number as invariant text), as the page shows it (<c>columnText</c>, which
/// holds a formula's result or "#ERR"), a choice column's items, a check box's state, and a
/// typed number read for storing.
/// </summary>
internal static class ColumnValues
{
    /// <summary>The value as stored: text as it is, a number in invariant form, true as "Yes"; "" when none.</summary>
    public static string Stored(JsonObject markup, string key) =>
        Markup.Columns(markup).GetValueOrDefault(key) is JsonValue v
            ? v.TryGetValue(out string? s) ? s
            : v.TryGetValue(out double d) ? d.ToString("R", CultureInfo.InvariantCulture)
            : v.TryGetValue(out bool b) ? (b ? "Yes" : "")
            : v.ToJsonString()
            : "";

    /// <summary>Stores a column's value as text; "" takes the column off the markup.</summary>
    public static void Set(JsonObject markup, string key, string value)
    {
        if (markup["columns"] is not JsonObject columns) markup["columns"] = columns = new JsonObject();
        if (value.Length == 0) columns.Remove(key); else columns[key] = value;
    }

    /// <summary>The value as the page shows it (a formula's result, a number with its unit); the stored one when the page gave none.</summary>
    public static string Shown(JsonObject markup, string key) =>
        markup["columnText"] is JsonObject shown && shown[key] is JsonValue v && v.TryGetValue(out string? s)
            ? s : Stored(markup, key);

    /// <summary>A choice column's items: a leading blank, the options, then the stored value when it is none of them.</summary>
    public static IEnumerable<string> ChoiceItems(ColumnDef def, string value)
    {
        var items = new List<string> { "" };
        items.AddRange((def.Options ?? []).Where(o => o.Length > 0 && !items.Contains(o)));
        if (value.Length > 0 && !items.Contains(value)) items.Add(value);
        return items;
    }

    /// <summary>Whether a check box column's stored value reads as ticked.</summary>
    public static bool IsChecked(string value) =>
        value.Trim().ToLowerInvariant() is "yes" or "true" or "1" or "x" or "✓";

    /// <summary>A formula column's tip: its formula and unit.</summary>
    public static string FormulaTipFor(ColumnDef def) =>
        def.Formula.Trim().Length == 0 ? "A formula column with no formula yet (Markups ▸ Custom Columns…)"
        : "= " + def.Formula.Trim() + (def.Unit.Length > 0 ? " (" + def.Unit + ")" : "");

    /// <summary>A number column's tip: what to type, in what unit, shown to how many places.</summary>
    public static string NumberTip(ColumnDef def) =>
        "A number" + (def.Unit.Length > 0 ? " in " + def.Unit : "")
        + (def.Decimals is { } d ? ", shown to " + d.ToString(CultureInfo.CurrentCulture) + (d == 1 ? " place" : " places") : "")
        + "; blank clears it";

    /// <summary>The placeholder of a number column's entry.</summary>
    public static string NumberPlaceholder(ColumnDef def) => def.Unit.Length > 0 ? "0 " + def.Unit : "0";

    /// <summary>
    /// A typed number read for storing, in the culture's form or the invariant one, a unit
    /// after it allowed: "1,234.5 ft" stores "1234.5". Blank stores "". False when it isn't a number.
    /// </summary>
    public static bool TryParseNumber(string text, out string stored)
    {
        var t = (text ?? "").Trim();
        stored = "";
        if (t.Length == 0) return true;
        int end = t.Length;
        while (end > 0 && !char.IsDigit(t[end - 1]) && t[end - 1] != '.' && t[end - 1] != ',') end--;
        var number = t[..end].Trim();
        const NumberStyles styles = NumberStyles.Float | NumberStyles.AllowThousands;
        if (number.Length > 0
            && (double.TryParse(number, styles, CultureInfo.CurrentCulture, out var d)
                || double.TryParse(number, styles, CultureInfo.InvariantCulture, out d))
            && double.IsFinite(d))
        {
            stored = d.ToString("R", CultureInfo.InvariantCulture);
            return true;
        }
        return false;
    }
}
