namespace Allelin;

/// <summary>One revision found in the title blocks' revision tables: whether to add it, its number,
/// description and date as read (or as edited), the sheets it was read on (indexes into
/// <see cref="DetectedRevisions.Sheets"/>), and what disagrees with it (empty when nothing does: another
/// sheet reading the same number differently, or the schedule already holding it otherwise).</summary>
internal sealed record RevisionProposal(
    bool Use,
    string Number,
    string Description,
    string Date,
    IReadOnlyList<int> Sheets,
    string Conflict = "")
{
    public bool HasConflict => Conflict.Length > 0;
}
