namespace Allelin;

/// <summary>What a rename of the set's files (or its undo) did: the files moved, and those it left with why.</summary>
internal sealed record RenameOutcome(IReadOnlyList<RenameMove> Files, IReadOnlyList<(string File, string Why)> Left);
