namespace Allelin;

/// <summary>The document tools' choice lists and waits.</summary>
internal static class DocToolsText
{
    /// <summary>Combine Files: row 1 flattens.</summary>
    public static readonly IReadOnlyList<string> MarkupChoices = ["Keep as markups", "Flatten into the pages"];

    /// <summary>Combine Files: row 1 takes each file's own page labels.</summary>
    public static readonly IReadOnlyList<string> LabelChoices = ["Number the sheets 1, 2, 3…", "Keep each file's sheet names"];

    /// <summary>Headers &amp; Footers: row 1 draws into the page.</summary>
    public static readonly IReadOnlyList<string> ModeChoices = ["As markups (can be removed)", "Drawn into the page"];

    /// <summary>How long a headers preview may take.</summary>
    public static readonly TimeSpan PreviewTimeout = TimeSpan.FromSeconds(20);
}
