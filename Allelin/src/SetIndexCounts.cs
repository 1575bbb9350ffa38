using System.Globalization;

namespace Allelin;

/// <summary>The counts the set's index gives: markups by file (those whose entry still matches the file),
/// whether every file has one, and their total.</summary>
internal sealed record SetIndexCounts(IReadOnlyDictionary<string, int> ByPath, bool All, int Total)
{
    /// <summary>A file's count beside its name in the set list.</summary>
    public static string Text(int markups) => markups.ToString("N0", CultureInfo.CurrentCulture);
}
