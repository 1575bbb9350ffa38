using System.Text.RegularExpressions;

namespace Allelin;

/// <summary>
/// The copies a file sync service leaves beside a document when two computers changed it at once
/// ("A-101 (conflicted copy 2024-05-01).pdf", "A-101 (Ana's conflicted copy).pdf",
/// "A-101-LAPTOP.pdf"), which sync never merges.
/// </summary>
internal static class ConflictedCopies
{
    private static readonly Regex Marker = new(@"\(.*conflict.*\)|\bconflict(ed)? copy\b", RegexOptions.IgnoreCase);

    /// <summary>The conflicted copies of <paramref name="document"/> in its folder, sorted; a copy named for
    /// this computer (<paramref name="machine"/>) counts too.</summary>
    public static IReadOnlyList<string> Find(string document, string machine)
    {
        var folder = Path.GetDirectoryName(document);
        var stem = Path.GetFileNameWithoutExtension(document);
        var extension = Path.GetExtension(document);
        if (string.IsNullOrEmpty(folder) || stem.Length == 0 || !Directory.Exists(folder)) return [];
        try
        {
            return Directory.EnumerateFiles(folder, stem + "*" + extension)
                .Where(f => !string.Equals(f, document, StringComparison.Ordinal))
                .Where(f =>
                {
                    var rest = Path.GetFileNameWithoutExtension(f)[stem.Length..];
                    return Marker.IsMatch(rest)
                        || (machine.Length > 0 && rest.TrimStart(' ', '-', '_').Equals(machine, StringComparison.OrdinalIgnoreCase));
                })
                .Order(StringComparer.Ordinal).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }
}
