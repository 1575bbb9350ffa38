using System.Text.Json;

namespace Allelin;

/// <summary>
/// One sync room's writer state: whether it is this user, the writer's name and client,
/// whether the document is behind the file's other writers, and whether their save holds it.
/// </summary>
internal sealed record SyncWriterState(bool You, string? Name, string? Client, bool Behind, bool Held)
{
  public static SyncWriterState Parse(JsonElement m) => new(
    PageMessage.Bool(m, "you"),
    SyncWriterMessages.Name(m, "name"),
    SyncWriterMessages.Name(m, "client"),
    PageMessage.Bool(m, "behind"),
    PageMessage.Bool(m, "held"));

  /// <summary>
  /// This is true when any writer is known, this user or another by name or client; Behind and Held
  /// do not count.
  /// </summary>
  public bool Anyone => You || Name != null || Client != null;
}
