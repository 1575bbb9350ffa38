namespace Allelin;

/// <summary>The program's web addresses.</summary>
internal static class Urls
{
    /// <summary>The program's home page, as the About window names it.</summary>
    public const string Root = "https://brightwell.example/software/allelin";
}
