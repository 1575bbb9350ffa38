namespace Allelin;

/// <summary>One sheet a drawing index is checked against: the file it is in (its key, the full path in a
/// set; empty in a single document) and the file's name, its page, and the number and title it carries
/// now.</summary>
internal sealed record IndexSheet(string Key, string File, int Page, string Number, string Title);
