namespace Allelin;

/// <summary>The Count a right-click landed on: its id, and whether it can take more (not locked).</summary>
internal sealed record CountContext(string Id, bool Locked)
{
    public bool CanAdd => !Locked;
}
