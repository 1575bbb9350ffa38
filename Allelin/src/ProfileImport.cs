namespace Allelin;

/// <summary>What an import did, a line a group.</summary>
internal sealed record ProfileImport(IReadOnlyList<string> Report);
