namespace Allelin;

/// <summary>
/// Save's disk check: a commit that carries an expected SHA-256 of the file is refused when
/// the file on disk no longer has that hash.
/// </summary>
internal static class SyncWriteGuard
{
  public const string ChangedOnDisk = "The file changed on disk since this copy read it.";

  /// <summary>
  /// A commit's expected disk copy: the query's expect parameter, lowercase SHA-256 of
  /// exactly 64 hexadecimal characters - or null: no parameter, or an invalid one.
  /// </summary>
  public static string? Expect(string? query)
  {
    if (string.IsNullOrEmpty(query))
      return null;
    foreach (var param in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
    {
      var i = param.IndexOf('=');
      // A parameter without '=' or with an empty name is skipped.
      if (i <= 0 || param[..i] != "expect")
        continue;
      var v = System.Uri.UnescapeDataString(param[(i + 1)..]).Trim().ToLowerInvariant();
      // Only the first expect parameter counts; an invalid one gives null without looking further.
      // Unescaping, trimming and lowercasing mean percent-encoded or uppercase hex is accepted.
      return v.Length == 64 && v.All(Uri.IsHexDigit) ? v : null;
    }
    return null;
  }

  /// <summary>
  /// Whether a target path is the document's own file, as the given path comparison judges it.
  /// </summary>
  public static bool AppliesTo(string target, string? documentPath, Func<string, string, bool> samePath) =>
    documentPath != null && samePath(target, documentPath);

  /// <summary>The file's lowercase SHA-256, or null when it is not there to read.</summary>
  public static string? Hash(string path)
  {
    try
    {
      // Sharing read-write and delete lets the hash be taken while another process has the file
      // open. Errors other than a missing file or folder propagate.
      using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536);
      // ToHexString gives uppercase, so the result is lowercased to match Expect's form.
      return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(s)).ToLowerInvariant();
    }
    catch (FileNotFoundException) { return null; }
    catch (DirectoryNotFoundException) { return null; }
  }

  /// <summary>Whether an expected copy still is the file's copy.</summary>
  public static bool Allows(string path, string? expect) => expect == null || HashAllows(Hash(path), expect);

  /// <summary>
  /// The same comparison with the file's hash already in hand. A missing hash is a file that
  /// is not there: no expectation stands against it.
  /// </summary>
  public static bool HashAllows(string? onDisk, string? expect) =>
    expect == null || onDisk == null || string.Equals(onDisk, expect, StringComparison.OrdinalIgnoreCase);
}
