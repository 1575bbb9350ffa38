using System.Text.RegularExpressions;

namespace Allelin;

/// <summary>Sets of drawings in folders: a set's PDFs (Open Folder as Set), a newer issue's PDFs, and the
/// pairing of the set's files with their newer issue by name, revision suffixes aside (Slip-Sheet Set,
/// Compare Set).</summary>
internal static partial class SheetSets
{
    /// <summary>A folder's PDFs and those of its subfolders, in the order kept with the set (its "order"),
    /// the rest after them by path; the set's own .allelin folder and issued folders are left out.</summary>
    public static List<SetFile> ListFolder(string folder)
    {
        var root = Path.GetFullPath(folder);
        var paths = Pdfs(root, recurse: true);
        var kept = (SetDefinition.Read(root)["order"] as System.Text.Json.Nodes.JsonArray ?? [])
            .Select(n => Path.GetFullPath(Path.Combine(root, PageTools.Str(n)))).ToList();
        var ordered = paths.OrderBy(p => kept.FindIndex(k => SetPaths.Comparer.Equals(k, p)) is var i && i >= 0 ? i : int.MaxValue)
            .ThenBy(p => p, StringComparer.OrdinalIgnoreCase);
        return ordered.Select(p => new SetFile(p, Path.GetFileName(p), Path.GetDirectoryName(p) ?? root)).ToList();
    }

    /// <summary>The PDFs of a newer issue's folder (not its subfolders), by name.</summary>
    public static IReadOnlyList<string> NewerIssues(string folder) => Pdfs(Path.GetFullPath(folder), recurse: false);

    private static List<string> Pdfs(string root, bool recurse)
    {
        var found = new List<string>();
        try
        {
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.TopDirectoryOnly))
                if (file.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) found.Add(file);
            if (recurse)
                foreach (var sub in Directory.EnumerateDirectories(root))
                {
                    var name = Path.GetFileName(sub);
                    if (name.StartsWith('.') || IssuedFolder.IsIssued(name)) continue;
                    found.AddRange(Pdfs(sub, true));
                }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return found.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>A file's name as pairing reads it: no extension, no revision suffix ("Rev 3", "_R2", "(B)"),
    /// no case, separators as one space.</summary>
    public static string Stem(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
        name = Suffix().Replace(name, "");
        return string.Join(' ', name.Split([' ', '_', '-', '.'], StringSplitOptions.RemoveEmptyEntries));
    }

    private static Regex Suffix() => SuffixPattern;
    static readonly Regex SuffixPattern = new(@"(\s*\([^)]*\)|[\s_\-.]+(rev(ision)?|r)[\s_\-.]*[0-9a-z]{1,4})+$");

    /// <summary>Each file of the set with the newer file of the same name, each newer file used once; a
    /// newer file that is the set's file itself is no newer issue.</summary>
    public static IReadOnlyList<SheetSetPair> Pair(IReadOnlyList<SetFile> set, IReadOnlyList<string> newer, Func<string, string, bool> samePath)
    {
        var left = newer.ToList();
        var pairs = new List<SheetSetPair>();
        foreach (var file in set)
        {
            var stem = Stem(file.Path);
            var match = left.FirstOrDefault(n => !samePath(n, file.Path) && Stem(n) == stem);
            if (match == null) continue;
            left.Remove(match);
            pairs.Add(new SheetSetPair(file.Path, match));
        }
        return pairs;
    }

    public static string NoMatchingFiles(int newer, string folder)
        => newer == 0 ? $"“{folder}” holds no PDF drawings."
            : $"None of the {SetText.Plural(newer, "PDF")} in “{folder}” has the name of a file of the set (revision suffixes aside).";

    public static string ConfirmBatchTitle(int pairs, int files) => $"Slip-sheet {SetText.Plural(pairs, "file")} of {files}?";

    public static string ConfirmBatch(int pairs, int files)
        => "Each file is opened, its sheets are replaced by the newer issue's sheets of the same number, and it is saved. Markups stay in place."
           + (pairs < files ? $" {SetText.Plural(files - pairs, "file")} without a newer issue stay as they are." : "");
}

/// <summary>A file of the set and its newer issue.</summary>
internal sealed record SheetSetPair(string Current, string Newer);
