using System;
using System.Collections.Generic;
using System.Linq;

namespace Allelin;

/// <summary>
/// The tokens a formula column's Insert list offers: the markup's measured values first, then
/// the document's other columns (not the column being edited, nor another formula's own key).
/// A token is a name in square brackets.
/// </summary>
internal static class FormulaInserts
{
    /// <summary>The measured values a formula can use.</summary>
    public static readonly IReadOnlyList<string> Fields = ["Length", "Area", "Volume", "Count"];

    public static string Token(string name) => "[" + name.Replace("]", "", StringComparison.Ordinal) + "]";

    public static List<FormulaInsert> Items(IEnumerable<ColumnDef> defs, string key)
    {
        var items = Fields.Select(f => new FormulaInsert(0, f, Token(f))).ToList();
        items.AddRange(defs.Where(d => d.Key != key && d.Name.Trim().Length > 0)
            .Select(d => new FormulaInsert(1, d.Name.Trim(), Token(d.Name.Trim()))));
        return items;
    }

    /// <summary>The formula with the token added at its end, a space between when the formula doesn't end in one.</summary>
    public static string Append(string formula, string token)
    {
        formula ??= "";
        if (formula.Length == 0 || char.IsWhiteSpace(formula[^1]) || formula[^1] == '(') return formula + token;
        return formula + " " + token;
    }
}
