namespace Allelin;

/// <summary>The labels the chosen format would give each sheet, by sheet index.</summary>
internal sealed record LabelPreview(IReadOnlyList<LabelPreview.Row> Rows)
{
    internal sealed record Row(int Index, string Label);

    public static readonly LabelPreview Empty = new([]);
}
