namespace Allelin;

/// <summary>Keys as text: GTK accelerators shown the menus' way, and spoken.</summary>
internal static class KeyText
{
    /// <summary>"&lt;Control&gt;&lt;Shift&gt;s" → "Ctrl+Shift+S"; a key it can't name is shown as written.</summary>
    public static string FromGtk(string accel)
    {
        bool ctrl = false, alt = false, shift = false;
        var rest = accel;
        while (rest.StartsWith('<') && rest.IndexOf('>') is var end and > 0)
        {
            switch (rest[1..end].ToLowerInvariant())
            {
                case "control" or "ctrl" or "primary" or "ctl": ctrl = true; break;
                case "alt" or "mod1" or "meta": alt = true; break;
                case "shift" or "shft": shift = true; break;
            }
            rest = rest[(end + 1)..];
        }
        return KeySpec.FromGtk(rest, ctrl, alt, shift)?.Display ?? accel;
    }

    /// <summary>"Ctrl+Shift+]" → "Ctrl", "Shift", "]" (the key as the catalog writes it); text that is not a chord is one part.</summary>
    public static IReadOnlyList<string> Parts(string keys) => KeySpec.Parse(keys) is { } k
        ? new[] { k.Ctrl ? "Ctrl" : null, k.Shift ? "Shift" : null, k.Alt ? "Alt" : null, k.Key }.OfType<string>().ToList()
        : [keys];

    /// <summary>"Ctrl+Shift+S" → "Control Shift S"; text that is not a chord is said as written.</summary>
    public static string Spoken(string keys) => KeySpec.Parse(keys)?.Spoken ?? keys;
}
