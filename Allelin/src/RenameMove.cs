namespace Allelin;

/// <summary>One file a rename (or its undo) moved: from where, to where, both full paths.</summary>
internal sealed record RenameMove(string From, string To);
