namespace Allelin;

/// <summary>The models of an open set's files as the page last read them, by path, each with the
/// stamp its file had then: a file whose stamp has moved on is stale and read again.</summary>
internal sealed class SetModelCache
{
    private readonly Dictionary<string, SetFileModel> _models = new(SetPaths.Comparer);

    public SetFileModel? Get(string path) => _models.GetValueOrDefault(path);

    public void Put(SetFileModel model) => _models[model.Path] = model;

    /// <summary>Drops one file, so the next load reads it again.</summary>
    public void Forget(string path) => _models.Remove(path);

    public void Clear() => _models.Clear();

    /// <summary>The files not read yet, or changed since (by the stamp now), in the set's order.</summary>
    public List<SetFile> Stale(IEnumerable<SetFile> files, Func<string, string> stampNow) =>
        files.Where(f => Get(f.Path) is not { } m || m.Stamp != stampNow(f.Path)).ToList();

    /// <summary>The models read, in the set's order.</summary>
    public List<SetFileModel> Ordered(IEnumerable<SetFile> files) =>
        files.Select(f => Get(f.Path)).OfType<SetFileModel>().ToList();
}
