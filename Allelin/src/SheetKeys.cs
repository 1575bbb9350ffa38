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
        Constants.KEY_Escape => "Escape",
        Constants.KEY_Delete or Constants.KEY_KP_Delete => "Delete",
        Constants.KEY_BackSpace => "Back",
        Constants.KEY_Left or Constants.KEY_KP_Left => "Left",
        Constants.KEY_Right or Constants.KEY_KP_Right => "Right",
        Constants.KEY_Up or Constants.KEY_KP_Up => "Up",
        Constants.KEY_Down or Constants.KEY_KP_Down => "Down",
        Constants.KEY_Home or Constants.KEY_KP_Home => "Home",
        Constants.KEY_End or Constants.KEY_KP_End => "End",
        Constants.KEY_A or Constants.KEY_a => "A",
        _ => null,
    };
}
