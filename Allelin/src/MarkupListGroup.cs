using System.Collections.Generic;

namespace Allelin;

/// <summary>One group of the Markups List: what its rows share (by the list's order), its title, and its rows.</summary>
internal sealed record MarkupListGroup(string Key, string Title, IReadOnlyList<MarkupRow> Rows)
{
    public int Count => Rows.Count;
}
