namespace Allelin;

/// <summary>The set files whose text index the page has already been given this session, each with
/// the stamp (the file's change stamp) it was made from.</summary>
internal sealed class TextIndexMemory
{
    private readonly Dictionary<string, string> _stamps = new(StringComparer.Ordinal);

    public void Note(string key, string stamp) => _stamps[key] = stamp;

    public bool Has(string key) => _stamps.ContainsKey(key);

    public void Forget(string key) => _stamps.Remove(key);

    public void Clear() => _stamps.Clear();
}
