namespace Allelin;

/// <summary>One column of the markups list: its key (custom columns carry a "col:" prefix), its title,
/// whether it is a custom column, and its type ("text", "number", "choice", "formula"…).</summary>
internal sealed record MarkupColumn(string Key, string Title, bool Custom, string Type);
