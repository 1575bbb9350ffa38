namespace Allelin;

/// <summary>The Markups list over a whole set: which rows are the open file's, the selection by file, and
/// the CSV's name.</summary>
internal static partial class SetRows
{
    /// <summary>A row of the open document: one with no file, or with the open file's key.</summary>
    public static bool IsOpenFile(MarkupRow row, string? openKey)
        => row.File.Length == 0 || openKey != null && SetPaths.Comparer.Equals(row.File, openKey);

    /// <summary>The selected markups' ids by file (the open document's under its key), in selection order.</summary>
    public static Dictionary<string, List<string>> SelectionByFile(IEnumerable<MarkupRow> rows, string? openKey)
    {
        var byFile = new Dictionary<string, List<string>>(SetPaths.Comparer);
        foreach (var row in rows)
        {
            var key = row.File.Length > 0 ? row.File : openKey;
            if (key == null) continue;
            if (!byFile.TryGetValue(key, out var ids)) byFile[key] = ids = [];
            if (!ids.Contains(row.Id)) ids.Add(row.Id);
        }
        return byFile;
    }

    public static string CsvName(string folder) => Path.GetFileName(folder.TrimEnd('/', '\\')) + " markups.csv";
}
