/*
 * Gathers, across files, what the drawing view's import answers hold and turns it into the text of
 * the import dialogs. Each file's answer goes through AddAnswer, and read failures come in through
 * AddError. The Tools, Skipped and Errors lists grow with every call, and the title and body
 * properties read them once all files are in.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Allelin;

/// <summary>
/// What importing Revu tool sets gathered: the Tool Chest entries the drawing view made of each
/// file (importToolSet(text, name) answers <c>{ tools: [entry, …], skipped: [{ name, reason }] }</c>),
/// the tools it left out, and the files that failed.
/// </summary>
internal sealed class ToolSetImport
{
    public List<string> Tools { get; } = new();
    public List<SkippedTool> Skipped { get; } = new();
    public List<string> Errors { get; } = new();
    /// <summary>
    /// Holds only the names of files that gave at least one tool, so ConfirmBody's "From" line
    /// leaves out files that failed or whose tools were all skipped.
    /// </summary>
    private readonly List<string> _files = new();

    public int ToolCount => Tools.Count;

    public void AddError(string error) => Errors.Add(error);

    public void AddAnswer(string name, PageCallResult answer)
    {
        if (!answer.Ok)
        {
            Errors.Add($"{name}: {(answer.Error.Length > 0 ? answer.Error : "the drawing view couldn't read it.")}");
            return;
        }
        JsonElement v = answer.Value;
        // Counting before the loop shows whether this answer added anything, which decides at the
        // end whether the file's name is recorded.
        int before = Tools.Count;
        if (v.ValueKind == JsonValueKind.Object && v.TryGetProperty("tools", out var tools) && tools.ValueKind == JsonValueKind.Array)
            foreach (var tool in tools.EnumerateArray())
            {
                // An object entry is kept as its raw JSON text. A string entry is taken to hold
                // that text already, and an empty string is dropped.
                if (tool.ValueKind == JsonValueKind.Object) Tools.Add(tool.GetRawText());
                else if (tool.ValueKind == JsonValueKind.String && tool.GetString() is { Length: > 0 } json) Tools.Add(json);
            }
        Skipped.AddRange(ToolSetExport.Skipped(v));
        if (Tools.Count > before) _files.Add(name);
    }

    /// <summary>
    /// Errors, when there are any, are shown instead of the skipped tools.
    /// </summary>
    public string NothingBody => Errors.Count > 0
        ? string.Join("\n\n", Errors)
        : Skipped.Count > 0 ? ChestText.NotImported(Skipped) : "The files held no tools that could be read.";

    public string ConfirmTitle => ToolCount == 1 ? "Import 1 tool?" : $"Import {ToolCount} tools?";

    public string ConfirmBody
    {
        get
        {
            var parts = new List<string> { $"From {string.Join(", ", _files.Select(f => $"“{f}”"))}, into the Tool Chest." };
            if (Skipped.Count > 0) parts.Add(ChestText.NotImported(Skipped));
            parts.AddRange(Errors);
            return string.Join("\n\n", parts);
        }
    }
}
