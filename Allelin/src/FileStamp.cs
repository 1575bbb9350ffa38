using System.Globalization;

namespace Allelin;

/// <summary>A file's version as the set's caches tell it: its size and last write time; "" when it can't be
/// read.</summary>
internal static class FileStamp
{
    public static string Of(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists
                ? info.Length.ToString(CultureInfo.InvariantCulture) + "-" + info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture)
                : "";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return ""; }
    }
}
