namespace Allelin;

/// <summary>What writing a reduced file means: a copy's suggested name, and replacing the
/// open document with its confirmation, which says whether a backup keeps the original.</summary>
internal sealed record ReducePlan(string Path, bool BackedUp)
{
    public static ReducePlan For(string path, bool backedUp) => new(path, backedUp);

    public static string SaveAsName(string path) =>
        System.IO.Path.GetFileNameWithoutExtension(path) + " reduced.pdf";

    /// <summary>Whether a chosen target is the open document itself.</summary>
    public bool IsDocument(string target) =>
        AppSettings.SamePath(System.IO.Path.GetFullPath(target), System.IO.Path.GetFullPath(Path));

    public string ReplaceTip => BackedUp
        ? "Write the reduced file over this one; its backup keeps the original"
        : "Write the reduced file over this one; the original can't be had back";

    public string Title => "Replace \"" + System.IO.Path.GetFileName(Path) + "\"?";

    public string Body => BackedUp
        ? "The reduced file takes its place. The backup made when it was first saved keeps the original."
        : "The reduced file takes its place, and the original can't be had back. Save a copy instead to keep both.";
}
