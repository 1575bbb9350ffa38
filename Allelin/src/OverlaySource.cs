namespace Allelin;

/// <summary>One sheet to overlay: its file (null: the open document), its page and the colour it is drawn
/// in.</summary>
internal sealed record OverlaySource(string? File, int Page, string Color);
