using System.Globalization;

namespace Allelin;

/// <summary>The open documents Combine Files offers, and its save-first question.</summary>
internal static class CombineOpen
{
    /// <summary>The open documents that are PDFs on disk, once each, leaving out one path.</summary>
    public static IReadOnlyList<string> Candidates(IReadOnlyList<string> open, string? except)
    {
        var list = new List<string>();
        foreach (var path in open)
            if (CombineList.IsPdf(path) && (except is null || !AppSettings.SamePath(path, except))
                && !list.Any(p => AppSettings.SamePath(p, path)))
                list.Add(path);
        return list;
    }

    /// <summary>The menu's titles: file names, with the folder added where two names match.</summary>
    public static IReadOnlyList<string> Titles(IReadOnlyList<string> paths) =>
        paths.Select(p =>
        {
            var name = Path.GetFileName(p);
            return paths.Count(o => Path.GetFileName(o) == name) > 1
                ? name + " (" + Path.GetFileName(Path.GetDirectoryName(p)) + ")"
                : name;
        }).ToList();

    public static string SaveHeading(IReadOnlyList<string> unsaved) =>
        unsaved.Count == 1
            ? "Save the changes to " + Path.GetFileName(unsaved[0]) + " first?"
            : string.Create(CultureInfo.InvariantCulture, $"Save the changes to {unsaved.Count} documents first?");

    public static string SaveBody(IReadOnlyList<string> unsaved) =>
        (unsaved.Count == 1 ? "It has" : "They have") + " changes that aren't saved. Combining as saved leaves them out.";
}
