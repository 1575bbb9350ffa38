/*
 * Holds the Compare Sets text and settings helpers. Last reads and writes the stored
 * BatchCompareOptions. The other methods build file names and messages from a BatchCompareResult,
 * the previous issue's name and the report's name.
 */
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Compare Sets: its remembered settings, its report's name, and the wording of its sheet and results.</summary>
internal static partial class BatchCompare
{
    /// <summary>The settings last used, remembered for the next run.</summary>
    public static BatchCompareSettings Last
    {
        get => AppSettings.BatchCompareOptions;
        set => AppSettings.BatchCompareOptions = value;
    }

    /// <summary>
    /// For a current issue named "Issue 3", this gives "Issue 3 compare report.pdf".
    /// </summary>
    public static string ReportFileName(string current) => current + " compare report.pdf";

    public static string SheetBody(string previous)
        => $"Each sheet is compared with its counterpart in “{previous}”, paired by sheet number (the title block's, else the file name).";

    public static string ResultTitle(BatchCompareResult r)
        => r.Changed == 0 ? "No changes found" : $"{SetText.Plural(r.Changed, "sheet")} changed";

    public static string ResultBody(BatchCompareResult r, string previous, string? report)
    {
        var lines = new List<string>
        {
            $"{SetText.Plural(r.Sheets, "sheet")} compared with “{previous}”: {r.Paired} paired, {SetText.Plural(r.Changed, "sheet")} with changes.",
        };
        // The line appears only when some sheets went unpaired. With 12 sheets and 9 paired, it
        // reports the 3 left without a counterpart.
        if (r.Sheets > r.Paired) lines.Add($"{SetText.Plural(r.Sheets - r.Paired, "sheet")} had no counterpart.");
        if (r.OpenRegions.Count > 0) lines.Add("The changes on the open sheet are clouded.");
        // A null report means none was written, so no line names it.
        if (report != null) lines.Add($"“{report}” is written.");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Here r.Sheets counts the sheets finished before the stop, which is also what a written
    /// report holds.
    /// </summary>
    public static string StoppedText(BatchCompareResult r, string? report)
        => $"Stopped after {SetText.Plural(r.Sheets, "sheet")}." + (report != null ? $" “{report}” holds the sheets compared so far." : " Nothing was written.");
}
