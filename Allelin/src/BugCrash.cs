namespace Allelin;

/// <summary>A crash file the last run left: where it is and when it was written (UTC).</summary>
internal sealed record BugCrash(string Path, DateTime When)
{
    public string Name => System.IO.Path.GetFileName(Path);
}
