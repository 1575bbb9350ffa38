/*
 * Builds the text the set operations show, from counts, names and batch results. Titles and
 * failure titles are picked per SetOp, with a generic line when no case matches. Counts go through
 * Plural and are formatted in the invariant culture, except in Caption, which takes the caller's
 * culture. Each per-operation report calls Report, which counts the finished files of a stopped
 * run, or else the successes and failures. Some reports then add a part of their own before or
 * after that text.
 */
using System.Globalization;

namespace Allelin;

/// <summary>The words of the set operations (File ▸ Set): titles, captions, confirmations and the reports a
/// batch run ends with.</summary>
internal static class SetText
{
    /// <summary>"1 file", "3 files", "10 matches".</summary>
    public static string Plural(int n, string word)
        => n.ToString(CultureInfo.InvariantCulture) + " " + (n == 1 ? word : word + (System.Text.RegularExpressions.Regex.IsMatch(word, "(s|x|z|ch|sh)$") ? "es" : "s"));

    /// <summary>The progress sheet's title for an operation.</summary>
    public static string Title(SetOp op) => op switch
    {
        SetOp.Summary => "Exporting the set summary",
        SetOp.Flatten => "Flattening the set",
        SetOp.Status => "Setting the status",
        SetOp.Columns => "Applying the columns",
        SetOp.Compare => "Comparing the set",
        SetOp.Index => "Applying the sheet index",
        SetOp.Print => "Printing the set",
        SetOp.Revisions => "Reading the revisions",
        SetOp.Check => SetCheck.SetTitle,
        SetOp.Seal => "Sealing the set",
        SetOp.BulletinScan => "Reading the changes",
        SetOp.Bulletin => "Issuing the bulletin",
        _ => "Working on the set",
    };

    /// <summary>
    /// The title shown when an operation fails. Operations with no case here, BulletinScan and
    /// Bulletin among them, get the generic line.
    /// </summary>
    public static string FailedTitle(SetOp op) => op switch
    {
        SetOp.Summary => "Couldn't export the set summary",
        SetOp.Flatten => "Couldn't flatten the set",
        SetOp.Status => "Couldn't set the status",
        SetOp.Columns => "Couldn't apply the columns",
        SetOp.Compare => "Couldn't compare the set",
        SetOp.Index => "Couldn't apply the sheet index",
        SetOp.Print => "Couldn't print the set",
        SetOp.Revisions => "Couldn't read the revisions",
        SetOp.Check => "Couldn't check the set",
        SetOp.Seal => "Couldn't seal the set",
        _ => "Couldn't finish the set operation",
    };

    /// <summary>The Markups list's caption while the set's markups load.</summary>
    public static string LoadingCaption(int done, int total)
        => $"Loading markups… {Math.Min(done, total).ToString(CultureInfo.InvariantCulture)} of {Plural(total, "file")}";

    /// <summary>The Markups list's caption for the whole set: the rows shown of the total, in how many files.</summary>
    public static string Caption(int shown, int total, int files, CultureInfo culture)
        => (shown == total ? total.ToString("N0", culture) + (total == 1 ? " markup" : " markups")
            : shown.ToString("N0", culture) + " of " + total.ToString("N0", culture) + " markups")
           + " in " + files.ToString("N0", culture) + (files == 1 ? " file" : " files");

    /// <summary>The summary PDF's suggested name.</summary>
    public static string SummaryName(string folder)
        => Path.GetFileName(folder.TrimEnd('/', '\\')) + " summary.pdf";

    /// <summary>The statuses a set's markups can be given.</summary>
    public static readonly IReadOnlyList<string> Statuses = ["None", "Accepted", "Rejected", "Cancelled", "Completed"];

    /// <summary>
    /// For example, StatusTitle(1, 3) gives "Set the status of 1 markup in 3 files?".
    /// </summary>
    public static string StatusTitle(int markups, int files) => $"Set the status of {Plural(markups, "markup")} in {Plural(files, "file")}?";

    public static string ColumnsTitle(int columns, int files) => $"Apply {Plural(columns, "column")} to {Plural(files, "file")}?";

    public static string ColumnsBody(IReadOnlyList<string> names, string from)
        => $"The columns of “{from}” ({string.Join(", ", names)}) are added to every other file of the set, or replace the columns of the same name there. Each file is saved.";

    public static string CompareTitle(string folder) => $"Compare the set with “{folder}”?";

    /// <summary>Which file of each pair is the newer issue.</summary>
    public static readonly IReadOnlyList<(string Key, string Title)> CompareNewer =
    [
        ("other", "The other folder holds the newer issue"),
        ("this", "This set holds the newer issue"),
    ];

    public static string CompareSensitivity(string title) => "Sensitivity: " + title;

    /// <summary>Whether the run was stopped before it went through every file.</summary>
    public static bool Cancelled(IReadOnlyList<BatchResult> results) => results.Any(r => r.Cancelled);

    /// <summary>The files that failed, one a line after a blank line; "" when none did.</summary>
    public static string Failures(IReadOnlyList<BatchResult> results)
    {
        // A cancelled result does not count as a failure. Only results that are neither Ok nor
        // cancelled are listed, each with its error, or "failed" when it has none.
        var failed = results.Where(r => !r.Ok && !r.Cancelled).ToList();
        return failed.Count == 0 ? ""
            : "\n\n" + string.Join("\n", failed.Select(r => r.File + ": " + (r.Error ?? "failed")));
    }

    /// <summary>
    /// Milliseconds as seconds to one decimal place: 3456 gives "3.5 s".
    /// </summary>
    private static string Seconds(int ms) => (ms / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " s";

    /// <summary>
    /// The report that every per-operation report shares. The title starts from the done phrase,
    /// and the body counts the files and names what was done to them, followed by the list of
    /// failures.
    /// </summary>
    private static (string Title, string Body) Report(IReadOnlyList<BatchResult> results, string done, string what, int ms)
    {
        // When any result was cancelled, the title says "stopped" and the body counts only the
        // files that finished before the stop. No time is given.
        if (Cancelled(results))
            return (done + " stopped", $"{Plural(results.Count(r => r.Ok && !r.Cancelled), "file")} {what} before the stop." + Failures(results));
        var ok = results.Count(r => r.Ok);
        // No result is cancelled on this path, so every result that is not Ok is a failure. For
        // example, 10 results with 8 Ok give the title "Set flattened, 2 failed" and a body
        // starting "8 files written to".
        var failed = results.Count - ok;
        return (failed == 0 ? done : done + $", {failed} failed",
            $"{Plural(ok, "file")} {what} in {Seconds(ms)}." + Failures(results));
    }

    public static (string Title, string Body) SummaryReport(IReadOnlyList<BatchResult> results, string name, long bytes, int ms)
    {
        var (title, body) = Report(results, "Set summary exported", "summarized", ms);
        // The file's name and size lead the body only when bytes were written and the run was not
        // stopped. For example, 153600 bytes show as "150 KB".
        return bytes > 0 && !Cancelled(results)
            ? (title, $"“{name}” ({(bytes / 1024.0).ToString("N0", CultureInfo.InvariantCulture)} KB): " + body)
            : (title, body);
    }

    public static (string Title, string Body) FlattenReport(IReadOnlyList<BatchResult> results, string folder, int ms)
        => Report(results, "Set flattened", $"written to “{folder}”", ms);

    public static (string Title, string Body) StatusReport(IReadOnlyList<BatchResult> results, string status, int ms)
        => Report(results, $"Status set to {status}", "changed", ms);

    public static (string Title, string Body) ColumnsReport(IReadOnlyList<BatchResult> results, int ms)
        => Report(results, "Columns applied", "changed", ms);

    public static (string Title, string Body) CompareReport(IReadOnlyList<BatchResult> results, string folder, int files, int pairs, int ms)
    {
        var (title, body) = Report(results, "Set compared", "compared", ms);
        // The files that are left without a pair. For example, 12 files and 9 pairs add "3 files
        // had no counterpart in …", while zero or fewer add nothing.
        var unpaired = files - pairs;
        return (title, body + (unpaired > 0 ? $"\n\n{Plural(unpaired, "file")} had no counterpart in “{folder}”." : ""));
    }
}
