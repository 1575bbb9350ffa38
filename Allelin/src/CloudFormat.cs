using System.Globalization;

namespace Allelin;

// User-facing text for what the cloud client reports. Sizes use decimal units.
internal static class CloudFormat {
  public static string Size(long bytes, CultureInfo culture = null) {
    culture ??= CultureInfo.CurrentCulture;
    if (bytes < 1000) return bytes.ToString(culture) + " bytes";
    // Rounds half away from zero: 1500 bytes shows as 2 KB.
    if (bytes < 1_000_000) return Math.Round(bytes / 1000.0, MidpointRounding.AwayFromZero)
        .ToString(culture) + " KB";
    if (bytes < 1_000_000_000) return Math.Round(bytes / 1e6, MidpointRounding.AwayFromZero)
        .ToString(culture) + " MB";
    // Only GB keeps a decimal: 2,340,000,000 bytes shows as 2.3 GB.
    return (bytes / 1e9).ToString("0.0", culture) + " GB";
  }

  public static string Modified(DateTimeOffset? when, CultureInfo culture = null) {
    return when?.ToLocalTime().ToString("g", culture ?? CultureInfo.CurrentCulture) ?? "";
  }

  // The clock alone, for date headers that carry their own day.
  public static string Time(DateTimeOffset when, CultureInfo culture = null) {
    return when.ToLocalTime().ToString("t", culture ?? CultureInfo.CurrentCulture);
  }

  public static DateTimeOffset? ParseTime(string s) {
    // A string with no offset is read as UTC; null or unparseable input gives null.
    return DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
        DateTimeStyles.AssumeUniversal, out var d) ? d : null;
  }
}
