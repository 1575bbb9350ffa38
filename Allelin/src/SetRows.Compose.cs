namespace Allelin;

/// <summary>The Markups list over a whole set: its rows, from the models the set has read.</summary>
internal static partial class SetRows
{
    /// <summary>The whole set's rows, file by file in the set's order: the open file's from its live model,
    /// the others' from the models the set has read (a file not read yet adds none). Each row names its
    /// file and place in the set.</summary>
    public static (List<MarkupRow> Rows, IEnumerable<MarkupColumn>? Columns) Compose(
        IReadOnlyList<SetFile> files, SetModelCache cache, string? openKey, DocumentModel? open)
    {
        var rows = new List<MarkupRow>();
        for (var i = 0; i < files.Count; i++)
        {
            var path = files[i].Path;
            var isOpen = openKey != null && SetPaths.Comparer.Equals(path, openKey);
            var model = isOpen ? open : cache.Get(path)?.Model;
            if (model == null) continue;
            var index = i;
            rows.AddRange(MarkupTable.Rows(model).Select(r => r with { File = path, FileIndex = index, Key = path + "|" + r.Id }));
        }
        return (rows, null);
    }
}
