namespace Allelin;

/// <summary>Where blank pages go relative to the selection.</summary>
internal enum BlankPosition { After, Before, Start, End }
