namespace Allelin;

/// <summary>One sheet's title block as read (and perhaps edited): its sheet index, number and title.</summary>
internal sealed record TitleBlockRow(int Index, string Number, string Title)
{
    /// <summary>Nothing was read from the sheet's box.</summary>
    public bool NoText => Number.Length == 0 && Title.Length == 0;
}
