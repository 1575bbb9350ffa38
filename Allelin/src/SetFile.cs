namespace Allelin;

/// <summary>One PDF of a set (a folder opened as one): its path, the label it is listed by, and
/// the folder it is in.</summary>
internal sealed record SetFile(string Path, string Label, string Folder);
