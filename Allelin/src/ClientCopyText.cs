using System.Globalization;

namespace Allelin;

/// <summary>The words of Send to Client: the sheet's choices and rows, the copy's suggested name, and the
/// note once it is written.</summary>
internal static class ClientCopyText
{
    /// <summary>How the markups go: as markups the client can open and read, or flattened into the pages.</summary>
    public static readonly IReadOnlyList<string> MarkupChoices = ["As markups", "Flattened into the drawing"];

    /// <summary>A status, layer or subject row: its name, how many markups carry it, and whether a layer is hidden.</summary>
    public static string RowTitle(string name, int count, bool hidden)
        => name + " (" + count.ToString(CultureInfo.InvariantCulture) + ")" + (hidden ? " · hidden" : "");

    /// <summary>"plan.pdf" is offered as "plan (for client).pdf".</summary>
    public static string FileName(string path) => Path.GetFileNameWithoutExtension(path) + " (for client).pdf";

    public static string DoneBody(string name, int kept, int left, bool flattened)
        => $"“{name}” holds {SetText.Plural(kept, "markup")}"
           + (flattened ? ", flattened into the drawing" : "")
           + (left > 0 ? $"; {SetText.Plural(left, "markup")} stayed behind" : "")
           + ". The open document is unchanged.";
}
