using Gdk;

namespace Allelin;

/// <summary>
/// Key names for the sheets strip's key handling.
/// </summary>
internal static class SheetKeys
{
    /// <summary>The key spellings accelerators are written in ("A", "Escape", "Down"...).</summary>
    public static string? Name(uint keyval) => keyval switch
    {
        Key.Escape => "Escape",
        Key.Delete or Key.KP_Delete => "Delete",
        Key.BackSpace => "Back",
        Key.Left or Key.KP_Left => "Left",
        Key.Right or Key.KP_Right => "Right",
        Key.Up or Key.KP_Up => "Up",
        Key.Down or Key.KP_Down => "Down",
        Key.Home or Key.KP_Home => "Home",
        Key.End or Key.KP_End => "End",
        Key.A or Key.a => "A",
        _ => null,
    };
}
