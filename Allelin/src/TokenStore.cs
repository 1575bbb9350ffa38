using System.Text.Json;

namespace Allelin;

/// <summary>
/// Sync tokens kept in a file, one per server, behind a data protector.
///
/// This is where the two ways of losing a token are separated out, because only one of
/// them is safe: a file that *reads* but doesn't parse is moved aside and the store stays
/// writable (it holds only tokens, so nothing in it is irreplaceable), while a file that
/// can't be read at all makes Set refuse rather than replace it - replacing could
/// silently destroy a file that merely failed to open.
/// </summary>
/// <remarks>
/// Internal seams, all defaulted, to keep the storage testable at unit level: the write
/// delegate replaces the durable write, the key delegate supplies the map key.
/// </remarks>
sealed class FileTokenStore
{
    readonly string _path;
    readonly IDataProtector _protector;
    readonly Action<string, byte[]> _write;
    readonly Func<string, string> _key;

    public FileTokenStore(string path, IDataProtector protector,
        Action<string, byte[]> write = null, Func<string, string> key = null)
    {
        _path = path;
        _protector = protector;
        // By default, writes go through the temp-and-rename path and keys are normalized server
        // addresses.
        _write = write ?? WriteAtomically;
        _key = key ?? SyncServers.Normalize;
    }

    /// <summary>Where the tokens are kept.</summary>
    public string FilePath => _path;

    /// <summary>
    /// Get ignores the failure: an unreadable file reads as "no token" and is never moved aside
    /// here.
    /// </summary>
    public string Get(string server)
        => Load().Tokens.GetValueOrDefault(_key(server));

    public void Set(string server, string token)
    {
        // Throws IOException when the file exists but couldn't be opened; see LoadForWrite.
        var tokens = LoadForWrite();
        tokens[_key(server)] = token;
        Write(tokens);
    }

    public bool Remove(string server)
    {
        var tokens = LoadForWrite();
        if (!tokens.Remove(_key(server)))
            return false;

        Write(tokens);
        return true;
    }

    /// <summary>
    /// The tokens and, where the read failed, why - nothing is moved aside here; Load
    /// stays read-only for Get, and LoadForWrite decides.
    /// </summary>
    (Dictionary<string, string> Tokens, Exception Failure) Load()
    {
        var tokens = new Dictionary<string, string>(StringComparer.Ordinal);

        try
        {
            if (!File.Exists(_path))
                return (tokens, null);

            // Both a failed Unprotect and bad JSON end in the catch below as a non-IO failure. A
            // missing file is an empty store, not a failure.
            var document = JsonSerializer.Deserialize<Dictionary<string, string>>(
                _protector.Unprotect(File.ReadAllBytes(_path)));

            // The JSON literal null deserializes to null and counts as an empty store.
            if (document == null)
                return (tokens, null);

            // An empty value would read back as "no token" from Get's null check - harmless,
            // but a record with nothing in it shouldn't be kept.
            return (document.Where(t => t.Key.Length > 0 && !string.IsNullOrEmpty(t.Value))
                .ToDictionary(t => t.Key, t => t.Value, StringComparer.Ordinal), null);
        }
        catch (Exception failure)
        {
            return (tokens, failure);
        }
    }

    /// <summary>
    /// A write's copy of the map: the file's tokens, unless the file exists but can't be
    /// opened - then throwing, precisely so nothing of value is replaced with a complete
    /// set that only contains this time's token. A file that reads but doesn't parse is
    /// different: it can hold nothing the protector will ever give back, and refusing
    /// forever over it is how a corrupt file becomes a broken sign-in, so it moves aside
    /// and the store starts again from whatever the read held.
    /// </summary>
    Dictionary<string, string> LoadForWrite()
    {
        var (tokens, failure) = Load();

        // For example, a permission-denied read makes Set throw. The existing file is left exactly
        // as it was.
        if (failure is IOException or UnauthorizedAccessException)
            throw new IOException($"The sync token file couldn't be read: {failure.Message}", failure);

        // Any other failure moves the file to ".unreadable", replacing an earlier one there. The
        // map is empty in that case, so the write that follows holds only this call's change.
        if (failure != null)
            File.Move(_path, _path + ".unreadable", overwrite: true);

        return tokens;
    }

    void Write(Dictionary<string, string> tokens)
    {
        // Removing the last token deletes the file instead of writing an empty map.
        if (tokens.Count == 0)
        {
            // No tokens means no file; an empty one isn't "logged out", it's a file the
            // next Get has to parse for nothing.
            if (File.Exists(_path))
                File.Delete(_path);

            return;
        }

        var bytes = _protector.Protect(JsonSerializer.SerializeToUtf8Bytes(tokens));
        _write(_path, bytes);
    }

    static void WriteAtomically(string path, byte[] data)
    {
        // The path must include a folder; the null-forgiving operator assumes one.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // The temporary name lives in the same folder as the target, so the rename never
        // crosses a filesystem boundary. This store holds nothing irreplaceable yet, but
        // it must not become the next file a power cut or disk-full event leaves torn.
        string temporary = path + ".tmp";
        File.WriteAllBytes(temporary, data);
        // With overwrite, the finished file replaces the target in a single rename, so readers see
        // either the old bytes or the new ones.
        File.Move(temporary, path, overwrite: true);
    }
}

/// <summary>
/// A protector that passes the data through unchanged, for where there is no protected
/// path; choosing it is the composition root's call.
/// </summary>
sealed class UnencryptedProtector : IDataProtector
{
    public byte[] Protect(byte[] data) => data;
    public byte[] Unprotect(byte[] data) => data;
}
