namespace Allelin;

/// <summary>What Combine Files asks of the open windows: the documents open, those with
/// unsaved changes, and saving them first.</summary>
internal sealed class CombineOpenDocs(
    Func<IReadOnlyList<string>> open,
    Func<IReadOnlyList<string>> dirty,
    Func<IReadOnlyList<string>, Task<bool>> save)
{
    /// <summary>No windows to ask.</summary>
    public static readonly CombineOpenDocs None = new(() => [], () => [], _ => Task.FromResult(true));

    public IReadOnlyList<string> Open() => open();

    public IReadOnlyList<string> Dirty() => dirty();

    /// <summary>Saves each window holding one of the files; false when one fails or stays unsaved.</summary>
    public Task<bool> Save(IReadOnlyList<string> files) => save(files);
}
