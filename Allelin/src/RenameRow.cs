namespace Allelin;

/// <summary>One line of the rename plan: the file, the name the pattern gives it, and what happens to it
/// (<see cref="RenameStatus"/>: renamed, already so named, in conflict with another file, or left alone for
/// want of a sheet number).</summary>
internal sealed record RenameRow(string From, string To, RenameStatus Status);
