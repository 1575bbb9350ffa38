namespace Allelin;

/// <summary>What the browser brought back to the loopback address: the code, or the error and its
/// description; and, from Google's picker, the ids of the files picked.</summary>
internal sealed record LoopbackAnswer(string? Code, string? Error, string? Description)
{
    public IReadOnlyList<string> PickedIds { get; init; } = [];
}
