namespace Allelin;

/// <summary>What the page answered a cut-out with: done, or refused with a reason.</summary>
internal sealed record CutoutResult(bool Ok, string Reason);
