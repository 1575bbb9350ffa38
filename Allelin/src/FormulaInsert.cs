namespace Allelin;

/// <summary>One item of a formula's Insert list: its group (a separator goes between groups), the words shown, and the token it adds.</summary>
internal sealed record FormulaInsert(int Group, string Title, string Insert);
