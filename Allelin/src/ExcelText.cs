using System;
using System.Collections.Generic;
using System.Linq;

namespace Allelin;

/// <summary>The Excel and takeoff exports' choices and words.</summary>
internal static class ExcelText
{
    /// <summary>What a takeoff sheet's columns go by; a workbook may have none, a set's may go by file.</summary>
    public static IReadOnlyList<(string By, string Label)> TakeoffChoices(bool set, bool asWorkbook)
    {
        var choices = new List<(string By, string Label)>();
        if (asWorkbook) choices.Add(("none", "No Takeoff Sheet"));
        choices.AddRange([("space", "Space"), ("layer", "Layer"), ("sheet", "Sheet"), ("status", "Status")]);
        if (set) choices.Add(("file", "File"));
        return choices;
    }

    /// <summary>The stored choice's place among them; the first when it isn't there.</summary>
    public static int TakeoffIndex(string? stored, bool set, bool asWorkbook) =>
        Math.Max(0, TakeoffChoices(set, asWorkbook).ToList().FindIndex(c => c.By == stored));

    public static string SheetPerGroupTip(string sort) =>
        "A worksheet for each group of the list (" + (MarkupList.Sorts.FirstOrDefault(s => s.Sort == sort).Name ?? sort) + "), each with its totals";
}
