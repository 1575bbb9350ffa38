namespace Allelin;

/// <summary>What the Recognize Text dialog chose: which sheets, whether to write the text layer into the
/// file, and whether to keep the recognized text beside it.</summary>
internal sealed record OcrChoice(OcrScope Scope, bool Embed, bool Keep);
