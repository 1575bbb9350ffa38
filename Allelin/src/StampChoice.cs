namespace Allelin;

/// <param name="Id">The stamp's identifier.</param>
/// <param name="Title">The stamp's display name.</param>
internal sealed record StampChoice(string Id, string Title);
