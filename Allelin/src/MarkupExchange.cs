using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Exchanging markups with other files: export as Bluebeam markups (.bax) or Allelin PDF markups
/// (.json), written by the page through the document scheme, and import of either (a dropped file
/// too), read here and handed to the page's importMarkups.
/// </summary>
internal static class MarkupExchange
{
    /// <summary>The message a failed export write comes back with on the document scheme.</summary>
    public const string ExportFailure = "markupsExport";

    /// <summary>Larger than any real markups file; a file past it is the wrong file.</summary>
    private const long MaxImportBytes = 64L * 1024 * 1024;

    /// <summary>The markups an export of all of them holds.</summary>
    public static int Countable(IReadOnlyList<JsonObject> markups) => markups.Count(SetListing.Listed);

    public static string FormatName(MarkupFormat format) =>
        format == MarkupFormat.Bax ? "Bluebeam Markups (.bax)" : "Allelin PDF Markups (.json)";

    private static string Extension(MarkupFormat format) => format == MarkupFormat.Bax ? ".bax" : ".json";

    public static string AllLabel(int count) => $"All markups ({count})";

    public static string SelectedLabel(int count) => count == 0 ? "Selected markups (none selected)" : $"Selected markups ({count})";

    /// <summary>"plan markups.bax", from the document's name.</summary>
    public static string SaveName(string path, MarkupFormat format) =>
        Path.GetFileNameWithoutExtension(path) + " markups" + Extension(format);

    /// <summary>The format a typed name asks for (by its extension), else the chosen one with its extension added.</summary>
    public static (MarkupFormat Format, string File) Resolve(string target, MarkupFormat chosen) =>
        Path.GetExtension(target).ToLowerInvariant() switch
        {
            ".bax" => (MarkupFormat.Bax, target),
            ".json" => (MarkupFormat.Json, target),
            _ => (chosen, target + Extension(chosen)),
        };

    /// <summary>The arguments of exportMarkups(ids, { format }); no ids: every markup.</summary>
    public static JsonObject ExportArgs(IReadOnlyList<string>? ids, MarkupFormat format) => new()
    {
        ["ids"] = ids is null ? null : new JsonArray(ids.Select(id => (JsonNode)id).ToArray()),
        ["format"] = format == MarkupFormat.Bax ? "bax" : "json",
    };

    /// <summary>Why the export failed: the page's answer, else the write's; null when it went through.</summary>
    public static string? ExportError(PageCallResult answer, string? writeError) =>
        !answer.Ok ? (answer.Error.Length > 0 ? answer.Error : "The drawing view couldn't export the markups.")
        : !string.IsNullOrEmpty(writeError) ? writeError
        : null;

    public static bool IsExportFailure(string message) => message == ExportFailure;

    /// <summary>Files an import takes: Bluebeam markups (.bax or their .xml) and Allelin PDF markups (.json).</summary>
    public static bool IsImportable(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".bax" or ".xml" or ".json";

    /// <summary>A markups file's text, or why it couldn't be read.</summary>
    public static (string? Text, string? Error) ReadImportFile(string path)
    {
        try
        {
            if (new FileInfo(path).Length > MaxImportBytes) return (null, "This isn't a markups file: it is too large.");
            return (File.ReadAllText(path), null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return (null, e.Message);
        }
    }

    /// <summary>The arguments of importMarkups(text, options).</summary>
    public static JsonObject ImportArgs(string text) => new() { ["text"] = text, ["options"] = new JsonObject() };
}
