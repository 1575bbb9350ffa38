using System.Collections.Generic;
using System.Linq;

namespace Allelin;

internal static partial class MarkupTable
{
    /// <summary>The columns for these rows with the document's custom column definitions, each keyed "col:" and its key.</summary>
    public static List<MarkupColumn> Columns(IReadOnlyList<MarkupRow> rows, IEnumerable<ColumnDef>? custom, bool includeHidden) =>
        Columns(rows, custom?.Select(d => new MarkupColumn("col:" + d.Key, CustomColumns.ListName(d), true, d.Type)), includeHidden);
}
