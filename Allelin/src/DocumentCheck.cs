namespace Allelin;

/// <summary>Whether the open document may go with a report, why not when it can't, and its size.</summary>
internal sealed record DocumentCheck(bool Allowed, string? Refusal, long Bytes);
