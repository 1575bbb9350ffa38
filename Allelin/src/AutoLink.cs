using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Link Sheet References: the page finds references like "3/A-201" on the sheets and links them to
/// the sheets they name; the other files of the open set are handed to it by sheet label, so a
/// reference to another file's sheet becomes a link that opens that file.
/// </summary>
internal static class AutoLink
{
    /// <summary>The set's other files by the label they are listed under, as paths from this document's folder.</summary>
    public static Dictionary<string, string> External(IEnumerable<SetFile> files, string path, Func<string, string, bool> samePath)
    {
        string folder = Path.GetDirectoryName(path) ?? "";
        var external = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files.Where(f => !samePath(f.Path, path) && f.Label.Trim().Length > 0))
            external.TryAdd(file.Label.Trim(), Path.GetRelativePath(folder, file.Path));
        return external;
    }

    public static JsonObject Args(IReadOnlyDictionary<string, string> external)
    {
        var map = new JsonObject();
        foreach (var (label, file) in external) map[label] = file;
        return new JsonObject { ["external"] = map };
    }

    public static string ConfirmBody(bool external) =>
        "References to sheets (such as 3/A-201) become links to those sheets" +
        (external ? ", in this document and in the other files of the set." : " of this document.") +
        " Running it again replaces the links it made before, unless you edited them.";

    public static string DoneTitle(AutoLinkResult result) =>
        result.Links == 0 ? "No references linked" : result.Links == 1 ? "1 reference linked" : $"{result.Links} references linked";

    public static string DoneBody(AutoLinkResult result)
    {
        var parts = new List<string>();
        if (result.External > 0) parts.Add(result.External == 1 ? "1 goes to another file of the set." : $"{result.External} go to other files of the set.");
        if (result.Unmatched > 0) parts.Add(result.Unmatched == 1 ? "1 reference names a sheet that wasn't found." : $"{result.Unmatched} references name sheets that weren't found.");
        if (result.Links == 0 && parts.Count == 0) parts.Add("No sheet references were found on the sheets.");
        return string.Join(" ", parts);
    }

    /// <summary>The file a link to another file names, from this document's folder; null for none.</summary>
    public static string? LinkedFile(string path, string file) =>
        string.IsNullOrWhiteSpace(file) ? null : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path) ?? "", file.Trim()));

    public static string MissingBody(string file) =>
        $"“{file}” isn't in this document's folder. Move it back, or open the set again where it is.";
}
