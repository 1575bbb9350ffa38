namespace Allelin;

/// <summary>One sheet as the sheets strip shows it: its place, its label and title, its
/// shape (width over height), and how many markups it holds.</summary>
internal sealed record StripSheet(int Index, string Label, string Title, double Aspect, int Count);
