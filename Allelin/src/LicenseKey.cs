using System.Text;

namespace Allelin;

/// <summary>Vendor key formatting: strip whitespace, and mask all but the
/// last four letters or digits for display.</summary>
static class LicenseKey
{
    public static string Normalize(string key)
    {
        var sb = new StringBuilder(key.Length);
        foreach (var c in key)
            if (!char.IsWhiteSpace(c)) sb.Append(c);
        return sb.ToString();
    }

    public static string Mask(string key)
    {
        const int revealed = 4; // last four
        var sb = key.ToCharArray();
        var shown = 0;
        // Walks backwards so the four revealed characters are the last ones; separators such as
        // dashes are kept and don't count toward the four. "AB-CD-EF" becomes "••-CD-EF".
        for (var i = sb.Length - 1; i >= 0; i--)
        {
            if (!char.IsLetterOrDigit(sb[i])) continue;
            if (shown < revealed) { shown++; continue; }
            sb[i] = '•';
        }
        return new string(sb);
    }
}
