using System.Collections.Generic;

namespace Allelin;

/// <summary>
/// A custom column of the document: the key its values are stored under in each markup's
/// "columns", its shown name, its type ("text", "number", "choice", "checkbox" or "formula"),
/// a choice column's options, a formula column's formula, and a number's unit and decimals
/// (null for as many as the value has).
/// </summary>
internal sealed record ColumnDef(
    string Key,
    string Name,
    string Type,
    IReadOnlyList<string>? Options,
    string Formula,
    string Unit,
    int? Decimals)
{
    /// <summary>Same key, name, type, options, formula, unit and decimals (the options item by item).</summary>
    public bool Equals(ColumnDef? other) =>
        other is not null && Key == other.Key && Name == other.Name && Type == other.Type
        && Formula == other.Formula && Unit == other.Unit && Decimals == other.Decimals
        && System.Linq.Enumerable.SequenceEqual(Options ?? [], other.Options ?? []);

    public override int GetHashCode() => System.HashCode.Combine(Key, Name, Type, Formula, Unit, Decimals);
}
