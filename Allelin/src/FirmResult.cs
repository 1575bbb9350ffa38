namespace Allelin;

/// <summary>What the firm profile check did, and the profile's name or the reason it failed.</summary>
internal sealed record FirmResult(FirmOutcome Outcome, string Text);
