namespace Allelin;

/// <summary>Comparing a whole issue with the previous one (Compare Sets, the Resubmittal Report): when it can
/// run, the previous issue's files, and the resolutions offered. Partial: the Compare Sets wording and
/// settings sit beside it.</summary>
internal static partial class BatchCompare
{
    /// <summary>A set of files, or one open document of at least one sheet.</summary>
    public static bool Available(bool setOpen, int setFiles, bool documentOpen, int sheets)
        => setOpen ? setFiles > 0 : documentOpen && sheets > 0;

    /// <summary>The PDFs of the previous issue (a folder, or one file), never one of the current files.</summary>
    public static IReadOnlyList<string> PreviousFiles(string picked, IReadOnlyList<string> current, Func<string, string, bool> samePath)
    {
        var files = Directory.Exists(picked) ? SheetSets.NewerIssues(picked) : File.Exists(picked) ? [picked] : [];
        return files.Where(f => !current.Any(c => samePath(c, f))).ToList();
    }

    /// <summary>The resolutions the sheets are compared at.</summary>
    public static readonly IReadOnlyList<(int Dpi, string Label)> Resolutions =
        [(72, "Draft (72 dpi)"), (100, "Normal (100 dpi)"), (150, "Fine (150 dpi)"), (200, "Finest (200 dpi)")];
}
