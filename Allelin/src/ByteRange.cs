using System.Globalization;

namespace Allelin;

// A single HTTP byte range (RFC 9110 §14).
internal static class ByteRange
{
    // `satisfiable` tells the caller 416 from 200: a range that cannot be met,
    // as against one the server does not speak.
    public static bool TryParse(string? header, long size, out long start, out long end, out bool satisfiable)
    {
        // Starts true, so every path that only returns false means "not understood" and gets the
        // whole file with 200.
        satisfiable = true;
        if (Parse(header, size, out start, out end, ref satisfiable))
            return true;
        // On false the out values always span the whole file, 0 to size-1.
        start = 0;
        end = size - 1;
        return false;
    }

    private static bool Parse(string? header, long size, out long start, out long end, ref bool satisfiable)
    {
        start = 0;
        end = size - 1;
        if (string.IsNullOrWhiteSpace(header)) return false;

        var value = header.Trim();
        const string prefix = "bytes=";
        if (!value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;

        var spec = value[prefix.Length..].Trim();
        if (spec.Contains(',')) return false; // multipart ranges are not served

        var dash = spec.IndexOf('-');
        if (dash < 0) return false;
        var from = spec[..dash].Trim();
        var to = spec[(dash + 1)..].Trim();

        const NumberStyles none = NumberStyles.None;
        if (from.Length == 0)
        {
            // A suffix range is the last n bytes of the file, not bytes from 0.
            if (!long.TryParse(to, none, CultureInfo.InvariantCulture, out var suffix)) return false;
            // "bytes=-0", or any suffix of an empty file, selects nothing, so it is unsatisfiable
            // rather than ignored.
            if (suffix == 0 || size == 0) { satisfiable = false; return true; }
            // A suffix longer than the file is cut to the whole file. With size 100, "-500" gives
            // 0-99.
            start = Math.Max(0, size - suffix);
            end = size - 1;
            return true;
        }

        if (!long.TryParse(from, none, CultureInfo.InvariantCulture, out start)) return false;
        if (to.Length > 0)
        {
            // An end before the start means the header is ignored, not unsatisfiable. An end past
            // the file is cut to size-1.
            if (!long.TryParse(to, none, CultureInfo.InvariantCulture, out end) || end < start) return false;
            end = Math.Min(end, size - 1);
        }
        else end = size - 1;

        // A start at or past the end cannot be served. With size 100, "100-" is unsatisfiable,
        // which gives 416.
        if (start >= size) { satisfiable = false; return true; }
        return true;
    }
}
