namespace Allelin;

// Opaque item ids join their parts with a separator character.
internal static class CloudIds {
  public const char Separator = '|';

  public static string Join(params string[] parts) {
    return string.Join(Separator, parts);
  }

  // Splits an id into exactly `count` parts; fewer means it wasn't one we minted.
  public static string[] Split(string id, int count) {
    // The last part keeps any further separators: "a|b|c" split into 2 gives "a" and "b|c".
    var parts = id.Split(Separator, count);
    return parts.Length < count ? throw new CloudException(CloudErrorKind.NotFound) : parts;
  }
}
