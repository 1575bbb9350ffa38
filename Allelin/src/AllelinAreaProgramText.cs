using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

internal static class AreaProgramSettings
{
    public static string FirmTable
    {
        // The value is read from and written to the shared settings, so every window sees the same
        // firm table.
        get => DocToolsSettings.Shared.ProgramFirmTable;
        set => DocToolsSettings.Shared.ProgramFirmTable = value;
    }
}

/// <summary>
/// the bridge the program panel says. Everything lives here so it can be read
/// and tested apart from the window that asks for the file.
/// </summary>
internal static class AreaProgramText
{
    public const string MenuTitle = "Area Program…";
    public const string MenuTip =
        "The brief against the Spaces, occupant load and egress, FAR and lot coverage, and the code summary";

    public const string OpenBriefTitle = "Import Brief";
    public const string OpenTableTitle = "Import Code Table";
    public const string OpenFilterName = "Excel workbooks and CSV files";
    public const string OpenFilterPattern = "*.xlsx;*.csv;*.txt";
    public const string SummarySaved = "Code summary saved";
    public const string TableSaved = "Code table saved";
    public const string SaveFailed = "Couldn't save the file";
    public const string ReadFailed = "Couldn't read the file";
    public const string IsOpen = "That is the open document. Choose another name.";

    // messages from the page
    public const string OpenMessage = "programOpen";
    public const string SaveMessage = "programSave";
    public const string FirmTableMessage = "programFirmTable";

    // messages to the page
    public const string PanelMessage = "program";
    public const string Function = "program.toggle";

    /// <summary>
    /// The !! turns the check into a true boolean, so the result is always the JSON text "true" or
    /// "false".
    /// </summary>
    public const string DetectScript =
        "JSON.stringify(!!(window.allelin && window.allelin.program && typeof window.allelin.program.toggle === 'function'))";
    /// <summary>
    /// The trailing 0 makes the script's result a plain number, whatever toggle returns.
    /// </summary>
    public const string ToggleScript =
        "window.allelin.program && window.allelin.program.toggle(); 0";

    /// <summary>Hands the page a file.</summary>
    public const string OpenedBody = "return await window.allelin.program.opened(kind, file);";

    public static string SavedText(string name, string folder) =>
        $"“{name}” is in the folder “{folder}”.";

    /// <summary>
    /// A null file tells the page the dialog was closed without a choice.
    /// </summary>
    public static string CancelledScript(string kind) =>
        "window.allelin.program && window.allelin.program.opened(" + Js.Arg(kind) + ", null); 0";

    public static string FirmTableScript(string table) =>
        "window.allelin.program && window.allelin.program.setFirmTable(" + Js.Arg(table) + "); 0";

    /// <summary>Arguments for the page: the bytes travel as a string and the page decodes them.</summary>
    public static JsonObject OpenedArgs(string kind, string name, byte[] bytes) =>
        new()
        {
            ["kind"] = kind,
            ["file"] = new JsonObject { ["name"] = name, ["data"] = Convert.ToBase64String(bytes) },
        };

    /// <summary>Reads an open sheet. A brief is the fallback, never a guess into a file kind.</summary>
    public static (string kind, string title) ParseOpen(JsonElement m)
    {
        // Any kind other than "codeTable", including a missing one, is read as a brief.
        var kind = PageMessage.Str(m, "kind") == "codeTable" ? "codeTable" : "brief";
        var title = PageMessage.Str(m, "title");
        return (kind, title.Length > 0 ? title : kind == "codeTable" ? OpenTableTitle : OpenBriefTitle);
    }

    /// <summary>Reads a save. The file's own name is reduced to its name.</summary>
    public static SaveRequest ParseSave(JsonElement m)
    {
        // An unknown or missing format falls back to pdf, so the name's extension and the dialog
        // filter always agree.
        var format = PageMessage.Str(m, "format") switch
        {
            "xlsx" => "xlsx",
            "csv" => "csv",
            _ => "pdf",
        };
        var name = SafeName(PageMessage.Str(m, "name"), format);
        byte[]? bytes = null;
        try
        {
            var data = PageMessage.Str(m, "data");
            // Empty data leaves bytes null, and so does data that isn't valid Base64.
            if (data.Length > 0) { bytes = Convert.FromBase64String(data); }
        }
        catch (FormatException) { bytes = null; }
        return new SaveRequest(PageMessage.Str(m, "kind") == "codeTable" ? "codeTable" : "summary", format, name, bytes!);
    }

    /// <summary>A file name with its folders and forbidden characters taken out, joined to its own format.</summary>
    public static string SafeName(string name, string format)
    {
        // The separators and reserved characters are added by hand because the platform's invalid
        // list on Linux holds little more than '/' and NUL. A name cleaned here then also stays
        // valid when copied to Windows.
        var bad = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' })
            .ToHashSet();
        var safe = new string((name ?? "")
            .Where(c => !bad.Contains(c) && !char.IsControl(c)).ToArray()).Trim();
        // If nothing is left after cleaning, for example a name made only of slashes, the fallback
        // is "Code summary." plus the format, whatever the kind.
        if (safe.Length == 0) { safe = "Code summary." + format; }
        // The check ignores case, so "Plan.CSV" stays as it is. "plan.pdf" saved as xlsx becomes
        // "plan.pdf.xlsx".
        if (!safe.EndsWith("." + format, StringComparison.OrdinalIgnoreCase)) { safe += "." + format; }
        return safe;
    }

    /// <summary>The firm's table a modeless page chose, or null.</summary>
    public static string? ParseFirmTable(JsonElement m)
    {
        var table = PageMessage.Str(m, "table");
        // An empty table means none was chosen.
        return table.Length > 0 ? table : null;
    }

    /// <summary>Keeps the old file when the new one cannot be written all the way.</summary>
    public static bool Write(string path, byte[] bytes, out string error)
    {
        error = "";
        try
        {
            // The temp file sits beside the target, so the move is a rename within one folder. A
            // write that fails partway leaves the old file untouched.
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            error = e.Message;
            return false;
        }
    }

    /// <param name="Kind">"summary" or "codeTable".</param>
    public sealed record SaveRequest(string Kind, string Format, string Name, byte[] Bytes)
    {
        /// <summary>The name of the dialog's file filter.</summary>
        public string FilterName => Format switch
        {
            "pdf" => "PDF documents",
            "xlsx" => "Excel workbooks",
            _ => "CSV files",
        };

        /// <summary>The matching pattern, not a second spelling of the extension.</summary>
        public string FilterPattern => Format switch
        {
            "pdf" => "*.pdf",
            "xlsx" => "*.xlsx",
            _ => "*.csv",
        };

        /// <summary>The note the window shows once the file is in place.</summary>
        public string SavedTitle => Kind == "codeTable" ? TableSaved : SummarySaved;
    }
}
