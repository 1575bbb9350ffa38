namespace Allelin;

/// <summary>
/// The documents the document scheme serves, by id: the file a document saves to, the file its
/// reads come from (a recovered copy or a converted picture until it is first saved), and where
/// an export PUT writes.
/// </summary>
internal sealed class DocumentStore
{
    private sealed class Entry(string path, string source)
    {
        public string Path = path;
        public string Source = source;
        public string? Target;
        public string? Export;
        public bool Raw;
        public bool Convert;
    }

    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    private string Add(Entry entry)
    {
        var id = Guid.NewGuid().ToString("N");
        lock (_gate) _entries[id] = entry;
        return id;
    }

    /// <summary>A document read from and saved to its own file.</summary>
    public string Register(string path) => Add(new Entry(path, path));

    /// <summary>A file an export writes; <paramref name="convert"/> when it is not a PDF.</summary>
    public string RegisterExport(string path, bool convert) => Add(new Entry(path, path) { Export = path, Convert = convert });

    /// <summary>A document that saves to its file but reads from a recovered copy.</summary>
    public string RegisterRecovered(string path, string copy) => Add(new Entry(path, copy));

    /// <summary>A picture opened as a document: read from its converted copy, saved as a PDF.</summary>
    public string RegisterPicture(string path, string picture) => Add(new Entry(path, picture));

    public void Unregister(string id)
    {
        lock (_gate) _entries.Remove(id);
    }

    /// <summary>The file the document saves to.</summary>
    public string? PathOf(string id)
    {
        lock (_gate) return _entries.TryGetValue(id, out var e) ? e.Path : null;
    }

    /// <summary>The file reads are served from.</summary>
    public string? SourceOf(string id)
    {
        lock (_gate) return _entries.TryGetValue(id, out var e) ? e.Source : null;
    }

    /// <summary>Once saved, the document is the file the save wrote (a Save As target included),
    /// and reads come from it.</summary>
    public void ReleaseSource(string id)
    {
        lock (_gate)
            if (_entries.TryGetValue(id, out var e))
            {
                e.Path = e.Source = e.Target ?? e.Path;
                e.Target = null;
            }
    }

    /// <summary>Saves go to another file (Save As, a copy of a signed file); null sends them
    /// back to the document's own.</summary>
    public void SetTarget(string id, string? target)
    {
        lock (_gate) if (_entries.TryGetValue(id, out var e)) e.Target = target;
    }

    /// <summary>Where the next export PUT writes; raw writes the bytes as sent, not checked as a PDF.</summary>
    public void SetExportTarget(string id, string? target, bool raw = false)
    {
        lock (_gate)
            if (_entries.TryGetValue(id, out var e))
            {
                e.Export = target;
                e.Raw = raw;
            }
    }

    /// <summary>Where a PUT of this kind writes, and whether it is written unchecked.</summary>
    public (string Target, bool Raw)? TargetOf(string id, PutKind kind)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(id, out var e)) return null;
            return kind switch
            {
                PutKind.Autosave => (AutosaveStore.Shared.FallbackPath(e.Path), false),
                PutKind.Print => (Exports.PrintCopyPath(e.Path), false),
                PutKind.Export => (e.Export ?? Exports.DefaultExportPath(e.Path), e.Raw || e.Convert),
                // Without an export target, a file the page made (a split's part, a sheet's picture)
                // goes to the file registered, as sent.
                PutKind.File => (e.Export ?? e.Path, e.Export is null || e.Raw || e.Convert),
                _ => (e.Target ?? e.Path, false),
            };
        }
    }

    /// <summary>Where a PUT of this kind writes (<see cref="TargetOf"/> without the raw flag).</summary>
    public string? PutTargetOf(string id, PutKind kind) => TargetOf(id, kind)?.Target;

    /// <summary>Where a save of the document writes.</summary>
    public string? SaveTargetOf(string id) => PutTargetOf(id, PutKind.Save);

    /// <summary>Whether an export PUT is written as sent, not checked as a PDF.</summary>
    public bool ExportIsRaw(string id) => TargetOf(id, PutKind.Export)?.Raw == true;

    /// <summary>A save to another file went through: the document is that file now.</summary>
    public void CommitTarget(string id) => ReleaseSource(id);

    /// <summary>A save through <see cref="SafeWriter"/>: a whole PDF, the old file backed up.</summary>
    public static void Save(string target, Stream body) => SafeWriter.Write(target, body, backUp: true);

    /// <summary>A print or export copy; <paramref name="requirePdf"/> refuses a body that is not a whole PDF.</summary>
    public static void WriteCopy(string target, Stream body, bool requirePdf) => SafeWriter.Write(target, body, backUp: false, requirePdf);

    /// <summary>A file written as sent (a raw export, a file the page made).</summary>
    public static void WriteFile(string target, Stream body) => WriteCopy(target, body, false);

    /// <summary>Follows files renamed or moved on disk.</summary>
    public void Rebase(IEnumerable<RenameMove> moves)
    {
        lock (_gate)
            foreach (var move in moves)
                foreach (var e in _entries.Values)
                {
                    if (AppSettings.SamePath(e.Path, move.From)) e.Path = move.To;
                    if (AppSettings.SamePath(e.Source, move.From)) e.Source = move.To;
                    if (e.Export is { } x && AppSettings.SamePath(x, move.From)) e.Export = move.To;
                }
    }
}
