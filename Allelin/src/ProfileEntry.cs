namespace Allelin;

/// <summary>One saved profile in the library: its name, its file, the firm it names, and when it was last saved.</summary>
internal sealed record ProfileEntry(string Name, string Path, string Firm, DateTime Modified);
