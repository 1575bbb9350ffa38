using System;

namespace Allelin;

/// <summary>
/// What the New Sequence dialog asks for: the sequence's name, prefix, first value, step and zero
/// padding, its number format and kind (indexes into <see cref="Sequences.Formats"/> and
/// <see cref="Sequences.Kinds"/>), and whether the tool is kept in the Tool Chest.
/// </summary>
internal sealed record SequenceRequest(string Name, string Prefix, int Start, int Step, int Padding, int Format, int Kind, bool Keep)
{
    /// <summary>The markup type the sequence's kind places.</summary>
    public string Type => Sequences.Kinds[Math.Clamp(Kind, 0, Sequences.Kinds.Count - 1)].Type;

    /// <summary>The sequence this request defines.</summary>
    public SequenceDef Def => Sequences.Build(this);
}
