namespace Allelin;

/// <summary>What Detect Revisions read: the proposed revisions and the names of the sheets they were read
/// on.</summary>
internal sealed record DetectedRevisions(IReadOnlyList<RevisionProposal> Rows, IReadOnlyList<string> Sheets)
{
    public static readonly DetectedRevisions Empty = new([], []);
}
