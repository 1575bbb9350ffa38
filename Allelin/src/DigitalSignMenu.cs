namespace Allelin;

/// <summary>When the digital signature commands are on: Sign Digitally needs the paid edition and a
/// saved, loaded document with sheets; Signatures (verify) needs only the document.</summary>
internal static class DigitalSignMenu
{
    public static bool SignEnabled(bool pro, bool loaded, bool saved, int sheets) => pro && ListEnabled(loaded, saved, sheets);

    /// <summary>Why Sign Digitally is off outside the paid edition; none otherwise.</summary>
    public static string? SignTooltip(bool pro) => EditOps.Tooltip(pro);

    public static bool ListEnabled(bool loaded, bool saved, int sheets) => loaded && saved && sheets > 0;
}
