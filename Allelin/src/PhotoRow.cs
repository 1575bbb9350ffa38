namespace Allelin;

/// <summary>One photo of a site item as the page lists it: its index in the item, the page's reference to the picture, its caption, and whether this copy lacks the picture.</summary>
internal sealed record PhotoRow(int Index, string Ref, string Caption, bool Missing);
