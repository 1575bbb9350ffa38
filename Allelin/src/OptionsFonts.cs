namespace Allelin;

using System;
using System.Collections.Generic;
using System.Linq;
using Gtk;
using GLib;

/// The option bar's font families, read once through Pango.
internal static class OptionsFonts {

    private static IReadOnlyList<string>? _families;

    /// The desktop's font families, sorted and without the '.'-prefixed internals; an
    /// empty list when Pango is unavailable.
    public static IReadOnlyList<string> Installed() {
        // The first result is kept for the process, including an empty or partial list left after
        // a caught failure.
        if (_families != null) { return _families; }
        // The set sorts names and drops names that differ only in case, both in the current
        // culture.
        var names = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
        try {
            // A throwaway label is made only to reach a Pango context and its font map.
            var map = Label.New("").GetPangoContext()?.GetFontMap();
            if (map != null) {
                for (uint i = 0; i < map.GetNItems(); i++) {
                    if (map.GetObject(i) is Pango.FontFamily family) {
                        var name = family.GetName();
                        if (name != null && name.Length > 0 && !name.StartsWith('.')) {
                            names.Add(name);
                        }
                    }
                }
            }
        } catch (Exception ex) when (ex is GLib.GException or DllNotFoundException
            or EntryPointNotFoundException or InvalidOperationException) {
        }
        return _families = names.ToList();
    }
}
