namespace Allelin;

/// <summary>The page's markups changed: why ("load", "edit", "sequences"…), whether the document
/// is now dirty, and the change itself as a JSON delta when the page pushes one ("" when not).</summary>
internal sealed record MarkupsChanged(string Reason, bool Dirty, string Delta);
