namespace Allelin;

/// <summary>
/// A file's on-disk identity: its size paired with its last-write time. An unreadable or
/// vanished file stamps as absent.
/// </summary>
internal readonly record struct DiskStamp(long Length, DateTime WrittenUtc)
{
  /// <summary>The file's current stamp, or null when it is absent or unreadable.</summary>
  public static DiskStamp? Of(string? path)
  {
    // An empty path returns null without touching the disk.
    if (string.IsNullOrEmpty(path))
      return null;
    try
    {
      var i = new FileInfo(path);
      // A directory or missing path reports Exists as false and stamps as absent. In Changed, two
      // absent stamps compare equal, so a file absent both times counts as unchanged.
      return i.Exists ? new DiskStamp(i.Length, i.LastWriteTimeUtc) : null;
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException or
      ArgumentException or NotSupportedException) { return null; }
  }

  /// <summary>Whether the file read at <paramref name="before"/> is not the file on disk now.</summary>
  public static bool Changed(DiskStamp? before, DiskStamp? now) => before != now;
}
