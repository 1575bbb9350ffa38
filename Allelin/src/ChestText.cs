using System.Collections.Generic;
using System.Linq;

namespace Allelin;

/// <summary>The Tool Chest manager's words: set rows, prompts, confirmations and the import report.</summary>
internal static class ChestText
{
    public static string SetRow(string title, int tools) => $"{title} ({Tools(tools)})";

    public static string ExportSetTitle(string title) => $"Export “{title}”…";

    public static string DeleteSetTitle(string title) => $"Delete “{title}”?";

    public static string DeleteSetBody(int tools) =>
        tools == 0 ? "The set is empty." : $"Its {Tools(tools)} will be deleted with it.";

    public static string NewSetPrompt(string tool) => $"Name the new set that “{tool}” moves to.";

    /// <summary>The tools the drawing view couldn't convert, named one per line.</summary>
    public static string NotImported(IReadOnlyList<SkippedTool> skipped) =>
        $"Not imported ({skipped.Count}):\n" + string.Join("\n", skipped.Select(s => s.Reason.Length > 0 ? $"{s.Name}: {s.Reason}" : s.Name));

    /// <summary>How an import went: how many tools were read, how many were new, and what went wrong.</summary>
    public static (string Title, string Message) ImportReport(int read, int added, IReadOnlyList<string> errors)
    {
        string title = added > 0 ? $"Imported {Tools(added)}" : read > 0 ? "Nothing new to import" : "Nothing imported";
        var lines = new List<string>();
        if (read > added) lines.Add($"{Tools(read - added)} already in the Tool Chest {(read - added == 1 ? "was" : "were")} left out.");
        lines.AddRange(errors);
        return (title, string.Join("\n\n", lines));
    }

    private static string Tools(int n) => n == 1 ? "1 tool" : $"{n} tools";
}
