namespace Allelin;

/// <summary>What the Sheet Labels from Title Block dialog confirms: the rows as edited, the label format,
/// whether to write the labels and the bookmarks, whether to replace labels already set, the page range
/// ("" for every sheet), and whether the user asked to draw the title-block boxes again instead.</summary>
internal sealed record TitleBlockChoice(
    IReadOnlyList<TitleBlockRow> Rows,
    LabelFormat Format,
    bool Labels,
    bool Bookmarks,
    bool Replace,
    string Range,
    bool PickAgain = false);
