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

/// <summary>The overview map's rect on a page.</summary>
internal sealed record ViewportRequest(int PageIndex, IReadOnlyList<double> Rect)
{
    /// <summary>Four numbers and a non-negative page index.</summary>
    public bool Valid => Rect.Count == 4 && PageIndex >= 0;
}
