namespace Allelin;

/// <summary>One line of the revision dropdown: a schedule entry, the tag's own number missing from
/// the schedule, a separator, or New Revision….</summary>
internal sealed record RevisionChoice(RevisionChoiceKind Kind, string Number, string Title);
