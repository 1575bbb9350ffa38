namespace Allelin;

/// <summary>The page's "pages" message after sheets were moved, inserted or removed: the new count and
/// current sheet (null: unchanged), why (<see cref="Reason"/>, such as "insert"), the new order as old page
/// indexes (-1 for a new sheet), the previews that survive at their new positions, whether the selection is
/// kept, and whether the sheets stayed the same ones (<see cref="InPlace"/>, such as a rotation).</summary>
internal sealed record PagesChanged(
    int? Count,
    int? Current,
    string Reason,
    IReadOnlyList<int> Order,
    IReadOnlyList<(int Position, int PreviewIndex)> KeptPreviews,
    bool KeepsSelection,
    bool InPlace);
