/*
 * Two immutable records: one pairs note text with a warning flag, the other pairs a key with
 * another id.
 */
namespace Allelin;

internal sealed record ShortcutNote(string Text, bool Warning);

internal sealed record PendingKey(KeySpec Key, string OtherId);
