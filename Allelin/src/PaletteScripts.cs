namespace Allelin;

/// <summary>The page calls the Command Palette makes.</summary>
internal static class PaletteScripts
{
    /// <summary>Reveals the markup (selects it and brings it into view), going to its sheet first
    /// when another one is shown. The script ends in 0, so its value is a number, not the promise.</summary>
    public static string Reveal(int page, int current, string id)
    {
        var show = $"window.allelin.reveal({Js.Arg(new[] { id })})";
        return page != current
            ? $"Promise.resolve(window.allelin.goTo({page})).then(function () {{ {show}; }}); 0"
            : show + "; 0";
    }
}
