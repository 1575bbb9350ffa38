namespace Allelin;

/// <summary>What the Overlay Pages dialog hands back: the settled model, and the file to save the overlay
/// to (null: insert it as a new sheet).</summary>
internal sealed record OverlayChoice(OverlayModel Model, string? SaveTarget);
