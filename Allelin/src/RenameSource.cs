namespace Allelin;

/// <summary>One file of the set as Rename Files from Sheets names it: its path and its first sheet's
/// number, title and revision (empty when the file's model isn't at hand or the sheet carries none).</summary>
internal sealed record RenameSource(string Path, string Number = "", string Title = "", string Rev = "");
