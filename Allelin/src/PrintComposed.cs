namespace Allelin;

/// <summary>The print copy composed for a job: its file, or why it couldn't be made.</summary>
internal sealed record PrintComposed(bool Ok, string? Path, string? Error)
{
    public static PrintComposed Done(string path) => new(true, path, null);

    public static PrintComposed Failed(string error, string? path = null) => new(false, path, error);
}
