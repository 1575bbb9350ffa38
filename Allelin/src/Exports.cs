/*
 * Holds the titles, file names and paths used by the export and print actions, and sorts a PUT
 * request into a kind by its query string. QueryOf cuts the query out of a URL and KindOf reads
 * it. The name helpers build export paths beside the open drawing and print paths in a temp
 * folder.
 */
namespace Allelin;

internal static class Exports
{
    public const string FlattenedTitle = "Export Flattened Copy";
    public const string SummaryTitle = "Export Markups Summary PDF";
    public const string ExportFailedTitle = "Couldn't export";
    public const string PrintFailedTitle = "Couldn't print";
    public const string OpenedForPrintTitle = "Opened for printing";

    // The first known parameter name in the query decides the kind of PUT.
    public static PutKind KindOf(string? query)
    {
        if (string.IsNullOrEmpty(query)) return PutKind.Save;
        foreach (var parameter in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the part before the first '=' counts, so "print" and "print=1" both match.
            // Names are case-sensitive and unknown ones are skipped, so "?x=1&export" gives
            // Export.
            var name = parameter.Split('=')[0];
            if (name == "autosave") return PutKind.Autosave;
            if (name == "print") return PutKind.Print;
            if (name == "export") return PutKind.Export;
            if (name == "batch") return PutKind.Batch;
            if (name == "file") return PutKind.File;
        }
        return PutKind.Save;
    }

    public static string QueryOf(string? url)
    {
        if (url is null) return "";
        var start = url.IndexOf('?');
        if (start < 0) return "";
        var hash = url.IndexOf('#', start);
        // The query keeps its leading '?' and stops before any fragment, so "a.pdf?print=1#p2"
        // gives "?print=1". KindOf trims the '?' itself.
        return hash < 0 ? url[start..] : url[start..hash];
    }

    /// <summary>
    /// For "A-101.pdf" this gives "A-101 flattened.pdf". Whatever the extension was, it is dropped.
    /// </summary>
    public static string FlattenedName(string document) => Path.GetFileNameWithoutExtension(document) + " flattened.pdf";
    public static string SummaryName(string document) => Path.GetFileNameWithoutExtension(document) + " markups summary.pdf";
    public static string DefaultExportPath(string document)
        => Path.Combine(Path.GetDirectoryName(document) ?? ".", FlattenedName(document));

    // The print copy is staged in the temp folder, named for the drawing so the
    // PDF viewer's window says which one it is.
    public static string PrintCopyPath(string document, string? tempFolder = null)
        => Path.Combine(tempFolder ?? Path.GetTempPath(), "Allelin PDF print " + Path.GetFileName(document));

    public static string OpenedForPrintBody(bool unsaved)
        => (unsaved ? "A copy with your unsaved markups opened in your PDF viewer. " : "The drawing opened in your PDF viewer. ")
         + "Print it from there.";
}
