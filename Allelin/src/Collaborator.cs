namespace Allelin;

/// <summary>Someone else in a synced document: their connection, name, colour, whether they have
/// gone quiet, and the sheet they are on (null when not known).</summary>
internal sealed record Collaborator(string Client, string Name, string Colour, bool Idle, int? Page = null)
{
    /// <summary>Up to two initials: "Ana Ruiz" gives "AR".</summary>
    public string Initials => string.Concat(Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2)
        .Select(w => char.ToUpper(w[0], System.Globalization.CultureInfo.CurrentCulture))) is { Length: > 0 } i ? i : "?";

    /// <summary>Dark initials on a light colour, white on a dark one.</summary>
    public bool InkText => Theme.Rgb(Colour) is { } c && (0.299 * c.r + 0.587 * c.g + 0.114 * c.b) / 255 > 0.6;

    /// <summary>An idle person's avatar fades, and their initials with it.</summary>
    public double Alpha => Idle ? 0.45 : 1;
    public double TextAlpha => Idle ? 0.7 : 1;
}
