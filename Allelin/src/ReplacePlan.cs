namespace Allelin;

/// <summary>What replacing a document in place means for it: the file, and whether a backup of it was
/// already kept (then the original can be had back from the backup).</summary>
internal sealed record ReplacePlan(string Path, bool BackedUp)
{
    public static ReplacePlan For(string path, bool backedUp) => new(path, backedUp);

    /// <summary>The label of the choice to change the open file.</summary>
    public string Label => BackedUp
        ? "Replace \"" + System.IO.Path.GetFileName(Path) + "\" (its backup keeps the original)"
        : "Replace \"" + System.IO.Path.GetFileName(Path) + "\" (the original can't be had back)";
}
