namespace Allelin;

/// <summary>A sequence run over several files: the staged copies it made, deleted when it ends.</summary>
internal struct SequenceSession
{
    public List<string> copies;
}
