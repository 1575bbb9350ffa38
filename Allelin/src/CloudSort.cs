namespace Allelin;

// Presentation rules for a folder listing: folders first, then PDFs, by name in
// natural order.
internal static class CloudSort {
  public static bool IsPdf(string name, string mime) {
    return string.Equals(mime, "application/pdf", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
  }

  // Keeps only folders and PDFs, folders first.
  public static List<CloudItem> Arrange(IEnumerable<CloudItem> items) {
    // Files that are neither folders nor PDFs are dropped, not sorted last.
    return [.. items.Where(i => i.IsFolder || i.IsPdf).OrderBy(i => i.IsFolder ? 0 : 1)
        .ThenBy(i => i.Name, NaturalComparer.Instance)];
  }

  // Digit runs compare by value (leading zeros ignored), other characters
  // case-insensitively; a tie falls back to ordinal order.
  public sealed class NaturalComparer : IComparer<string> {
    public static readonly NaturalComparer Instance = new();

    public int Compare(string x, string y) {
      x ??= ""; y ??= "";
      int i = 0, j = 0;
      while (i < x.Length && j < y.Length) {
        if (char.IsDigit(x[i]) && char.IsDigit(y[j])) {
          var a = i; var b = j;
          while (i < x.Length && char.IsDigit(x[i])) i++;
          while (j < y.Length && char.IsDigit(y[j])) j++;
          // Zeros are trimmed so "007" equals "7"; then the longer run is larger, so "10" follows
          // "9" without parsing a number that could overflow.
          var xs = x[a..i].TrimStart('0'); var ys = y[b..j].TrimStart('0');
          if (xs.Length != ys.Length) return xs.Length.CompareTo(ys.Length);
          var cmp = string.CompareOrdinal(xs, ys);
          if (cmp != 0) return cmp;
        } else {
          var cmp = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
          if (cmp != 0) return cmp;
          i++; j++;
        }
      }
      // When one name runs out, the shorter remainder sorts first: "a" before "a1".
      var rest = (x.Length - i).CompareTo(y.Length - j);
      // Names equal so far still differ ordinally, as "a" and "A" do, so distinct names never tie.
      return rest == 0 ? string.CompareOrdinal(x, y) : rest;
    }
  }
}
