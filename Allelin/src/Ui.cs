using System.ComponentModel;

namespace Allelin;

/// <summary>Small helpers the Windows forms share.</summary>
internal static class Ui
{
    /// <summary>Runs a hand-off to the system (a link in the browser, a folder in Explorer); when
    /// nothing is registered to take it, nothing happens, as in the main window's own links.</summary>
    public static void Try(Action handOff)
    {
        try { handOff(); }
        catch (Win32Exception) { }
    }
}
