namespace Allelin;

using System.Collections.Generic;

/// <summary>What the touch page is making and typing into.</summary>
internal sealed record EditingMessage(string Id, bool Active, bool Typing)
{
    /// <summary>
    /// Only Active decides this; Typing plays no part, so an active message with Typing false still
    /// suspends tool keys.
    /// </summary>
    public bool SuspendsToolKeys => Active;
}

/// <summary>What the gauge is measuring.</summary>
internal sealed record TypedLengthMessage(bool? Ok, string Text, double? Metres)
{
    /// <summary>
    /// A null Ok means no verdict yet and stays silent; only an explicit false beeps, whatever Text
    /// or Metres hold.
    /// </summary>
    public bool ShouldBeep => Ok == false;
}

/// <summary>Where the page says it right-clicked, and on what.</summary>
internal sealed record ContextRequest(
    double X,
    double Y,
    IReadOnlyList<string> Ids,
    string Text = "");

/// <summary>What the file page reports after trying to write the export.</summary>
internal sealed record SaveFailure(int Status, string Message);

/// <summary>A request emitted by the page to follow a link. Carries the
/// destination: an href, a page number, or an external file and its page.</summary>
internal sealed record LinkTarget(
    string Href,
    int? Page,
    string File = "",
    int FilePage = 0);

/// <summary>The overview map's rect on a page.</summary>
internal sealed record ViewportRequest(int PageIndex, IReadOnlyList<double> Rect)
{
    /// <summary>Four numbers and a non-negative page index.</summary>
    public bool Valid => Rect.Count == 4 && PageIndex >= 0;
}

/// <summary>One layer in the document's hierarchy sidebar.</summary>
internal sealed record LayerInfo(
    string Id,
    string Name,
    bool Visible,
    string Kind,
    int Depth)
{
    /// <summary>Whether the layer is a PDF.</summary>
    public bool IsPdf => Kind == "pdf";
}
