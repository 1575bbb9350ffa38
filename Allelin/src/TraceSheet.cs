namespace Allelin;

/// <summary>One trace sheet of the page in view, as <see cref="TraceState.Parse"/> reads it: its id and
/// name, whether it is shown, its tint and colour, its opacity (0 to 1), whether the drawing under it is
/// dimmed, its clip, how many markups it holds, whether it is locked, the folder it is in, whether it is
/// shown by its own switch (null when an older page doesn't say), and the folder that hides it.</summary>
internal sealed record TraceSheet(
    string Id,
    string Name,
    bool Visible,
    string Tint,
    string Colour,
    double Opacity,
    bool Dim,
    string? Clip,
    int Markups,
    bool Locked,
    string? Folder,
    bool? OwnFlag,
    string? HiddenBy)
{
    /// <summary>The sheet's own switch; where the page doesn't report it, whether it is shown.</summary>
    public bool Own => OwnFlag ?? Visible;

    public bool HiddenByFolder => HiddenBy != null;

    public bool IsWhite => Tint == "white";

    public bool IsYellow => Tint == "yellow";

    /// <summary>The opacity as the slider shows it, in whole percent.</summary>
    public int Percent => (int)Math.Round(Opacity * 100);
}
