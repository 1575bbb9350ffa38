namespace Allelin;

/// <summary>A numbering sequence as the document keeps it: its name, the prefix and suffix around
/// each value, the first value, the step, the zero padding, the format ("1", "01"… "A", "a", "I"), and the
/// value the next box takes.</summary>
internal sealed record SequenceDef(string Name, string Prefix, string Suffix, int Start, int Step, int Padding, string Format, int Next);
